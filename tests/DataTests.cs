/*
 * Checks the behavior-file loader, EnumItems, GetChildObjects and the Config defaults against a
 * fixture file and against small files built in each test. WriteBehavior writes its lines to a
 * temp file so that a malformed input can be parsed by hkRefFile and must throw FormatException.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanroRen.Tests
{
  /// <summary>
  /// The rules under the dialog's jobs: the behavior file loader, EnumItems, GetChildObjects and
  /// Config.
  /// </summary>
  public class DataTests
  {
    /// <summary>
    /// The asserts depend on this fixture's contents: variable 8 is the vector "target", and
    /// transition 1 goes from Walk to state 2.
    /// </summary>
    private static readonly string s_behaviorFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Locomotion.behavior");

    private static string WriteBehavior(params string[] lines)
    {
      // GetTempFileName creates an empty file, which WriteAllLines then overwrites.
      string path = Path.GetTempFileName();
      File.WriteAllLines(path, lines);
      return path;
    }

    [Fact]
    public void Loader_BuildsTheGraph_AndRefusesMalformedFiles()
    {
      hkBehaviorGraph graph = new hkCharacter(new hkRefFile(s_behaviorFile)).Behavior[0];
      Assert.Equal("Locomotion", graph.Name);
      Assert.Equal("target", graph.BehaviorGraphCLI.m_variableNames[8]);
      Assert.Equal(hkVariableTypeEnum.VECTOR4, graph.Variables[8].VariableType);
      hkTransition walkToRun = graph.Transitions[1];
      Assert.Equal("Walk", walkToRun.StateFrom.Deref(0).Name);
      Assert.Equal(2, walkToRun.StateTo.Deref(0).StateID);
      Assert.Equal(11, walkToRun.TransitionInfo.m_eventId);
      Assert.Equal(1, walkToRun.TransitionInfo.m_priority);

      // Each input breaks one rule: a variable before the behavior line, a second behavior, a
      // transition to an undeclared state, and an unknown keyword.
      Assert.Throws<FormatException>(() => new hkRefFile(WriteBehavior("variable speed FLOAT", "behavior B")));
      Assert.Throws<FormatException>(() => new hkRefFile(WriteBehavior("behavior B", "behavior C")));
      Assert.Throws<FormatException>(() => new hkRefFile(WriteBehavior("behavior B", "state A 0", "transition T A Missing 1 0")));
      Assert.Throws<FormatException>(() => new hkRefFile(WriteBehavior("behavior B", "node A")));
    }

    [Fact]
    public void EnumItems_FiltersByTypeAndName_FromFirstForCount()
    {
      hkRefFile file = new hkRefFile(WriteBehavior("behavior B", "variable Idle INT8", "state Idle 4", "state Run 5"));
      // "Idle" names both the variable and a state, so with a null type both match, and -1 returns
      // every match.
      Assert.Equal(2, file.EnumItems(null, "Idle", 1, -1).Count);
      Assert.IsType<hkState>(file.EnumItems(typeof(hkState), "Idle", 1, -1).Single());
      // Starting at 2 skips the variable and leaves the state.
      Assert.IsType<hkState>(file.EnumItems(null, "Idle", 2, -1).Single());
      Assert.IsType<hkFloatVariable>(file.EnumItems(null, "Idle", 1, 1).Single());
      Assert.Empty(file.EnumItems(null, "Walk", 1, -1));
    }

    [Fact]
    public void GetChildObjects_FindsEachAcceptedObjectOnce_RecursiveOnly()
    {
      hkCharacter character = new hkCharacter(new hkRefFile(s_behaviorFile));
      // Adding the same graph twice checks that each object is returned only once.
      character.Behavior.Add(character.Behavior[0]);
      hkDataStore.ChildObjectTesterCallback tester = ConnectDialog.VariableObjectTester;

      Assert.Equal(character.Behavior[0].Variables.Cast<object>(), hkDataStore.GetChildObjects(character, tester, true));
      // Variables sit under the graphs, not directly under the character, so a non-recursive
      // search finds none.
      Assert.Empty(hkDataStore.GetChildObjects(character, tester, false));
      Assert.Equal(9, hkDataStore.GetChildObjects(character.Behavior[0], tester, false).Count);
    }

    [Fact]
    public void Config_TypedDefaults_AndAppSettingsOverride()
    {
      Assert.Equal(30, (int)hkDataStore.Config.GetValue("Playback.SamplesPerSecond"));
      Assert.Equal("Seconds", (string)hkDataStore.Config.GetValue("Playback.TimeDisplayUnits"));
      // The test's App.config sets the threshold.
      Assert.Equal(0.001f, (float)hkDataStore.Config.GetValue("General.SdkVariableMonitorThreshold"));
    }
  }
}
