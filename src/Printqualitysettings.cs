namespace Ixvera.IFace.Printqualitysettings
{
  /// <summary>
  /// Broker set of the printqualitysettings module, whose types jdfencoderi's signatures can carry.
  /// </summary>
  public interface IInterfaceBrokers
  {
  }
}
