// Stand-in for the tool's 3-D viewport renderer, which is not rebuilt: for each pose it is asked
// to render, it writes one line to standard output.
using System;

namespace LanroRen.Viewport
{
  /// <summary>
  /// Answers "RenderPose" with the current character's bone count and first bone's translation.
  /// </summary>
  public static class ViewportRenderer
  {
    public static void Register()
    {
      hkMessagePump.AddReceiver(new hkMessagePump.Callback(OnMessage));
    }

    private static object OnMessage(object sender, string message, object parm1, object parm2, object parm3)
    {
      hkViewportCharacter character = hkViewportContainer.CurrentViewportCharacter;
      if (message == "RenderPose" && character != null && character.Pose != null && character.Pose.Count > 0)
      {
        Havok.hkVector4 t = character.Pose[0].m_translation;
        Console.WriteLine("RenderPose: " + character.Pose.Count + " bones, first at (" + t.x + ", " + t.y + ", " + t.z + ")");
      }
      return null;
    }
  }
}
