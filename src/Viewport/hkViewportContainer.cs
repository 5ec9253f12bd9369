using System.Collections.Generic;

namespace LanroRen.Viewport
{
  /// <summary>
  /// The characters the viewport holds, and the one it shows.
  /// </summary>
  public static class hkViewportContainer
  {
    public static List<hkViewportCharacter> ViewportCharacters = new List<hkViewportCharacter>();
    public static hkViewportCharacter CurrentViewportCharacter;
  }
}
