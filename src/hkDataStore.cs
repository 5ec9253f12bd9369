using System.Collections.Generic;
using System.Linq;

namespace LanroRen
{
  /// <summary>
  /// The tool's shared data: configuration, the Simulation Output window and the object tree.
  /// </summary>
  public static class hkDataStore
  {
    public delegate int ChildObjectTesterCallback(object obj);

    public static readonly hkConfig Config = new hkConfig();
    public static readonly hkSimulationOutputForm SimulationOutput = new hkSimulationOutputForm();

    /// <summary>
    /// The objects under parent that tester accepts (returns 1), each once; recursive also looks
    /// under each child.
    /// </summary>
    public static List<object> GetChildObjects(object parent, ChildObjectTesterCallback tester, bool recursive)
    {
      List<object> found = new List<object>();
      foreach (object child in Children(parent))
      {
        List<object> candidates = recursive ? GetChildObjects(child, tester, true) : new List<object>();
        candidates.Insert(0, child);
        foreach (object candidate in candidates)
        {
          if (!found.Contains(candidate) && tester(candidate) == 1)
          {
            found.Add(candidate);
          }
        }
      }
      return found;
    }

    public static hkBehaviorGraph GetRootBehavior(object item)
    {
      hkIRefFileItem fileItem = item as hkIRefFileItem;
      return fileItem == null ? null : fileItem.RootBehavior;
    }

    public static Havok.hkbBehaviorGraph GetRootBehaviorCLI(object item)
    {
      hkBehaviorGraph graph = GetRootBehavior(item);
      return graph == null ? null : graph.BehaviorGraphCLI;
    }

    /// <summary>
    /// A character holds its behavior graphs; a graph its variables, states and transitions.
    /// </summary>
    private static IEnumerable<object> Children(object parent)
    {
      hkCharacter character = parent as hkCharacter;
      if (character != null)
      {
        return character.Behavior;
      }
      hkBehaviorGraph graph = parent as hkBehaviorGraph;
      if (graph != null)
      {
        return graph.Variables.Cast<object>().Concat(graph.States).Concat(graph.Transitions);
      }
      return new object[0];
    }
  }
}
