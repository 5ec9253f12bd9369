namespace LanroRen
{
  /// <summary>
  /// A state of a behavior graph.
  /// </summary>
  public class hkState : hkIRefFileItem
  {
    public string Name { get; set; }
    public hkBehaviorGraph RootBehavior { get; set; }
    public Havok.hkbStateMachine.StateInfo StateCLI { get; } = new Havok.hkbStateMachine.StateInfo();

    public int StateID
    {
      get
      {
        return StateCLI.m_stateId;
      }
    }
  }
}
