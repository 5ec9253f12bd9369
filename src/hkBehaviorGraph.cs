namespace LanroRen
{
  /// <summary>
  /// A behavior graph with its variables, states and transitions, and its native counterpart.
  /// </summary>
  public class hkBehaviorGraph : hkIRefFileItem
  {
    public string Name { get; set; }
    public hkRefList<hkFloatVariable> Variables { get; } = new hkRefList<hkFloatVariable>();
    public hkRefList<hkState> States { get; } = new hkRefList<hkState>();
    public hkRefList<hkTransition> Transitions { get; } = new hkRefList<hkTransition>();
    public Havok.hkbBehaviorGraph BehaviorGraphCLI { get; } = new Havok.hkbBehaviorGraph();

    public hkBehaviorGraph RootBehavior
    {
      get
      {
        return this;
      }
    }
  }
}
