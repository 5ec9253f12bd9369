using System.Collections.Generic;

namespace LanroRen.Viewport
{
  /// <summary>
  /// A character as the viewport shows it: its pose and its active states and transitions.
  /// </summary>
  public class hkViewportCharacter
  {
    public hkRefList<hkCharacter> Character { get; } = new hkRefList<hkCharacter>();

    /// <summary>
    /// While locked, the pose is the one synced from outside, not computed here.
    /// </summary>
    public bool PoseComputeLocked { get; private set; }
    public List<Havok.hkTransform> Pose { get; private set; }
    public List<hkBehaviorGraph> ActiveBehaviors { get; private set; }
    public List<hkState> ActiveStates { get; private set; }
    public List<hkTransition> ActiveTransitions { get; private set; }

    public hkViewportCharacter(hkCharacter character)
    {
      Character.Add(character);
    }

    public void LockPoseCompute(bool locked)
    {
      PoseComputeLocked = locked;
    }

    public void ComputeSyncedTransformsForCharacter(List<Havok.hkTransform> transforms)
    {
      Pose = transforms;
    }

    public void RecordCustomActiveState(List<hkBehaviorGraph> behaviors, List<hkState> states, List<hkTransition> transitions)
    {
      ActiveBehaviors = behaviors;
      ActiveStates = states;
      ActiveTransitions = transitions;
    }
  }
}
