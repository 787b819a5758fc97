namespace Ixvera.IFace.Renderobjects
{
  /// <summary>
  /// Broker set of the renderobjects module, whose types jdfencoderi's signatures can carry.
  /// </summary>
  public interface IInterfaceBrokers
  {
  }
}
