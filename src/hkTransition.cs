namespace LanroRen
{
  /// <summary>
  /// A transition of a behavior graph from one state to another.
  /// </summary>
  public class hkTransition : hkIRefFileItem
  {
    public string Name { get; set; }
    public hkBehaviorGraph RootBehavior { get; set; }
    public Havok.hkbStateMachine.TransitionInfo TransitionInfo { get; } = new Havok.hkbStateMachine.TransitionInfo();
    public hkRefList<hkState> StateFrom { get; } = new hkRefList<hkState>();
    public hkRefList<hkState> StateTo { get; } = new hkRefList<hkState>();
  }
}
