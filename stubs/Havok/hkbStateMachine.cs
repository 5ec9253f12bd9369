// Stand-in for the native Havok library: the state machine records the tool reads.
namespace Havok
{
  /// <summary>
  /// Holds the native records of a state and of a transition.
  /// </summary>
  public class hkbStateMachine
  {
    public class StateInfo
    {
      public int m_stateId;
    }

    public class TransitionInfo
    {
      public int m_eventId;
      public int m_priority;
    }
  }
}
