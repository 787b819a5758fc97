// Stand-in for the maker's Ixvera.Proglibs.Dus library, which no registry serves: only the members
// that jdfencoderi calls.
using System;

namespace Ixvera.Proglibs.Dus
{
  /// <summary>
  /// Diagnostics: a failed assert and a fatal error throw an exception that carries the message.
  /// </summary>
  public static class Dus
  {
    public static void Assert(bool condition, string message)
    {
      Assert(condition, message, null);
    }

    public static void Assert(bool condition, string message, string category)
    {
      if (!condition)
      {
        Fatal(message, category);
      }
    }

    public static void Fatal(string message, string category)
    {
      throw new InvalidOperationException(message);
    }
  }
}
