/*
 * Reads a behavior file into one behavior graph with its variables, states and transitions, and
 * keeps every item in a flat list in file order for EnumItems. Lines are trimmed, and empty lines
 * or lines starting with # are skipped. The first word of each remaining line picks what it
 * builds, and the new item is linked to the graph and added both to the graph's own list and to
 * the flat list. Bad input throws FormatException, or the exceptions of Enum.Parse and int.Parse,
 * and a line with too few words throws IndexOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LanroRen
{
  /// <summary>
  /// A behavior file (shared/FORMATS.md) and the items it holds, in file order.
  /// </summary>
  public class hkRefFile
  {
    private List<hkIRefFileItem> m_items = new List<hkIRefFileItem>();

    public hkRefFile(string path)
    {
      hkBehaviorGraph graph = null;
      foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
      {
        string[] fields = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // This is true when a behavior line comes after a graph already exists, or when any other
        // line comes before the graph. So the file must open with exactly one behavior line, and a
        // second one throws.
        if ((fields[0] == "behavior") != (graph == null))
        {
          throw new FormatException(path + ": one behavior line, first: " + line);
        }
        switch (fields[0])
        {
          case "behavior":
            graph = new hkBehaviorGraph { Name = fields[1] };
            m_items.Add(graph);
            break;

          case "variable":
            hkFloatVariable variable = new hkFloatVariable { Name = fields[1], RootBehavior = graph };
            // Enum.Parse is case-sensitive here, so the type word must match a member name such as
            // FLOAT or VECTOR4 exactly.
            variable.VariableType = (hkVariableTypeEnum)Enum.Parse(typeof(hkVariableTypeEnum), fields[2]);
            graph.Variables.Add(variable);
            // Names go in the same order as Variables, so an index in m_variableNames is also a
            // position in Variables.
            graph.BehaviorGraphCLI.m_variableNames.Add(variable.Name);
            m_items.Add(variable);
            break;

          case "state":
            hkState state = new hkState { Name = fields[1], RootBehavior = graph };
            state.StateCLI.m_stateId = Number(fields[2]);
            graph.States.Add(state);
            m_items.Add(state);
            break;

          case "transition":
            hkTransition transition = new hkTransition { Name = fields[1], RootBehavior = graph };
            // Only states already read are found, so each state line must come before any
            // transition that names it.
            transition.StateFrom.Add(FindState(path, graph, fields[2]));
            transition.StateTo.Add(FindState(path, graph, fields[3]));
            transition.TransitionInfo.m_eventId = Number(fields[4]);
            transition.TransitionInfo.m_priority = Number(fields[5]);
            graph.Transitions.Add(transition);
            m_items.Add(transition);
            break;

          default:
            throw new FormatException(path + ": unknown line: " + line);
        }
      }
    }

    /// <summary>
    /// The items of that type (null: any) named name (null: any), from the first-th match on
    /// (counting from 1), at most count of them (negative: all).
    /// </summary>
    public List<hkIRefFileItem> EnumItems(Type type, string name, int first, int count)
    {
      // With type hkBehaviorGraph, first 1 and count 1 (as hkCharacter asks), this gives the
      // file's only graph. With first 2 one match is skipped, and a first of 0 or less skips
      // nothing.
      IEnumerable<hkIRefFileItem> matches = m_items.Where(item => (type == null || type.IsInstanceOfType(item)) && (name == null || item.Name == name)).Skip(first - 1);
      return (count < 0 ? matches : matches.Take(count)).ToList();
    }

    private static hkState FindState(string path, hkBehaviorGraph graph, string name)
    {
      // Only this graph's states are searched, and the first one with that name wins.
      hkState state = graph.States.Find(s => s.Name == name);
      if (state == null)
      {
        throw new FormatException(path + ": no state " + name);
      }
      return state;
    }

    private static int Number(string text)
    {
      return int.Parse(text, CultureInfo.InvariantCulture);
    }
  }
}
