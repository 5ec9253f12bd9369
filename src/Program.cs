using System;
using System.Windows.Forms;
using LanroRen.Viewport;

namespace LanroRen
{
  /// <summary>
  /// The start: LanroRen.exe [BEHAVIOR_FILE].
  /// </summary>
  public static class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      if (args.Length > 0)
      {
        OpenCharacter(args[0]);
      }
      ViewportRenderer.Register();
      Application.Run(new ConnectDialog());
    }

    /// <summary>
    /// Loads a behavior file into a character and makes it the current viewport character.
    /// </summary>
    public static hkViewportCharacter OpenCharacter(string path)
    {
      hkViewportCharacter character = new hkViewportCharacter(new hkCharacter(new hkRefFile(path)));
      hkViewportContainer.ViewportCharacters.Add(character);
      hkViewportContainer.CurrentViewportCharacter = character;
      return character;
    }
  }
}
