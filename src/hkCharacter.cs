namespace LanroRen
{
  /// <summary>
  /// A character running the root behavior graph of a behavior file.
  /// </summary>
  public class hkCharacter
  {
    public hkRefList<hkBehaviorGraph> Behavior { get; } = new hkRefList<hkBehaviorGraph>();
    public hkRefList<hkRefFile> BehaviorFile { get; } = new hkRefList<hkRefFile>();

    public hkCharacter(hkRefFile file)
    {
      BehaviorFile.Add(file);
      Behavior.Add((hkBehaviorGraph)file.EnumItems(typeof(hkBehaviorGraph), null, 1, 1)[0]);
    }
  }
}
