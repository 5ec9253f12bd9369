using System.Collections.Generic;

namespace LanroRen
{
  /// <summary>
  /// Hands the tool's messages to every receiver, in the order they were added.
  /// </summary>
  public static class hkMessagePump
  {
    public delegate object Callback(object sender, string message, object parm1, object parm2, object parm3);

    private static List<Callback> s_receivers = new List<Callback>();

    public static void AddReceiver(Callback receiver)
    {
      s_receivers.Add(receiver);
    }

    /// <summary>
    /// Delegates compare by target and method, so a new delegate removes the one added.
    /// </summary>
    public static void RemoveReceiver(Callback receiver)
    {
      s_receivers.Remove(receiver);
    }

    public static void Send(object sender, string message, object parm1, object parm2, object parm3)
    {
      // A copy, since a receiver may remove itself meanwhile.
      foreach (Callback receiver in s_receivers.ToArray())
      {
        receiver(sender, message, parm1, parm2, parm3);
      }
    }
  }
}
