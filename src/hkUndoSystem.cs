namespace LanroRen
{
  /// <summary>
  /// Turns undo recording off while data is changed from outside the editor; calls nest.
  /// </summary>
  public static class hkUndoSystem
  {
    private static int s_disableCount;

    public static void Disable()
    {
      s_disableCount++;
    }

    public static void Enable()
    {
      s_disableCount--;
    }
  }
}
