/*
 * Drives ConnectDialog through its controls the way a user would, against RemoteGame processes
 * started with mono on session files beside the test binaries. Each test opens Locomotion.behavior
 * as the current viewport character and shows a fresh dialog. It also notes how much Simulation
 * Output text already exists, so NewOutput holds only this test's lines. Dispose kills the started
 * games and closes the dialog. Pump runs the message loop and raises Application.Idle until a
 * condition holds or a timeout passes, and the tests wait with it instead of sleeping. Tests run
 * one at a time; they share static state such as the viewport container, the message pump, the
 * network and the dialog singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanroRen.Viewport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanroRen.Tests
{
  /// <summary>
  /// Each dialog job, driven as a user does, against the stand-in game on the shipped files.
  /// </summary>
  public class ConnectDialogTests : IDisposable
  {
    private static readonly string s_dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The binding flags find RaiseIdle whether or not it is public. Invoking it raises
    /// Application.Idle at once, without waiting for a real idle moment.
    /// </summary>
    private static readonly MethodInfo s_raiseIdle = typeof(Application).GetMethod("RaiseIdle", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

    private List<Process> m_games = new List<Process>();
    private hkViewportCharacter m_character;
    private ConnectDialog m_dialog;
    /// <summary>
    /// The Simulation Output window is static and keeps its lines from earlier tests, so NewOutput
    /// cuts off this many characters.
    /// </summary>
    private int m_outputStart;

    public ConnectDialogTests()
    {
      // OpenCharacter also makes this the current viewport character. Characters from earlier
      // tests stay in the container's list.
      m_character = Program.OpenCharacter(Path.Combine(s_dir, "Locomotion.behavior"));
      m_dialog = new ConnectDialog();
      m_dialog.Show();
      m_outputStart = Output.Length;
    }

    public void Dispose()
    {
      foreach (Process game in m_games)
      {
        // A listening game loops forever accepting tools, so it never ends by itself.
        game.Kill();
      }
      m_dialog.Close();
    }

    private T Find<T>(string name) where T : Control
    {
      // Nested controls are searched too, and the first match is taken; a missing name throws
      // IndexOutOfRangeException.
      return (T)m_dialog.Controls.Find(name, true)[0];
    }

    private static string Output
    {
      get
      {
        // The output form's constructor adds just one control, its text box, so index 0 is that
        // box.
        return hkDataStore.SimulationOutput.Controls[0].Text;
      }
    }

    /// <summary>
    /// What the Simulation Output window received during this test.
    /// </summary>
    private string NewOutput
    {
      get
      {
        return Output.Substring(m_outputStart);
      }
    }

    private hkFloatVariable Variable(string name)
    {
      // Only the first graph of the first character is searched; an unknown name gives null.
      return m_character.Character[0].Behavior[0].Variables.Find(v => v.Name == name);
    }

    private static int FreePort()
    {
      // Port 0 lets the system pick a free port, which is released again so a game started next
      // can bind it.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>
    /// Starts the stand-in game on a session; listening on a free port, it returns that port.
    /// </summary>
    private int StartGame(string session, string connectTo = null)
    {
      int port = FreePort();
      // The session path is quoted. The last argument is either a port for the game to listen on
      // or a host:port for it to connect out to.
      ProcessStartInfo start = new ProcessStartInfo("mono", "RemoteGame.exe \"" + session + "\" " + (connectTo ?? port.ToString()));
      start.WorkingDirectory = s_dir;
      start.UseShellExecute = false;
      start.RedirectStandardOutput = true;
      Process game = Process.Start(start);
      m_games.Add(game);
      if (connectTo == null)
      {
        // A listening game prints one line once its listener has started, so reading that line
        // waits until a connect to the port can succeed.
        game.StandardOutput.ReadLine();
      }
      return port;
    }

    private static void Pump(Func<bool> until, int milliseconds = 10000)
    {
      Stopwatch watch = Stopwatch.StartNew();
      // The condition is checked before each round, so one that is already true returns at once.
      // On timeout Pump returns quietly and the caller's asserts decide the outcome.
      while (!until() && watch.ElapsedMilliseconds < milliseconds)
      {
        Application.DoEvents();
        // Each round raises Idle once, then sleeps 5 ms.
        s_raiseIdle.Invoke(null, new object[] { EventArgs.Empty });
        Thread.Sleep(5);
      }
    }

    private void Connect(int port, int milliseconds = 10000)
    {
      Find<TextBox>("remotePortText").Text = port.ToString();
      Find<Button>("connectButton").PerformClick();
      // A filled behavior list counts as connected. With nothing listening, this just waits out
      // the timeout.
      Pump(() => Find<ListBox>("behaviorsList").Items.Count > 0, milliseconds);
    }

    private void Attach(int index)
    {
      Find<ListBox>("behaviorsList").SelectedIndex = index;
      Find<Button>("connectBehaviorButton").PerformClick();
    }

    private string Status
    {
      get
      {
        return Find<Label>("statusLabel").Text;
      }
    }

    [Fact]
    public void Open_ShowsPortDefaultsAndPin()
    {
      // The label must name the port that InitializeNetwork's listener got, as the environment
      // singleton reports it.
      Assert.Equal("HBT is broadcasting on port " + Havok.hbtHavokEnvironment.getInstance().getPort() + ".", Find<Label>("hostPortText").Text);
      Assert.Equal("localhost", Find<TextBox>("remoteMachineText").Text);
      Assert.Equal("25001", Find<TextBox>("remotePortText").Text);
      Assert.Equal("Not Connected", Status);

      CheckBox pin = Find<CheckBox>("pushPinButton");
      // The pin's handler from hkConfig.AddPushPinButton copies Checked into TopMost, in both
      // directions.
      pin.Checked = true;
      Assert.True(m_dialog.TopMost);
      pin.Checked = false;
      Assert.False(m_dialog.TopMost);
    }

    [Fact]
    public void Connect_ListsBehaviors_OrStaysNotConnected()
    {
      Connect(StartGame("Locomotion.session"));
      Assert.Equal(new object[] { "Locomotion", "Swim" }, Find<ListBox>("behaviorsList").Items.Cast<object>());
      Assert.Equal("Connected to remote server", Status);
      Assert.Equal("Disconnect", Find<Button>("connectButton").Text);

      // Clicking while connected disconnects. The list is then cleared by hand, so the next wait
      // could only end on a fresh list.
      Find<Button>("connectButton").PerformClick();
      Find<ListBox>("behaviorsList").Items.Clear();
      // Nothing listens on this port, so the connect is refused; the short timeout keeps the idle
      // wait brief.
      Connect(FreePort(), 300);
      Assert.Equal("Not Connected", Status);
      Assert.Equal("Connect", Find<Button>("connectButton").Text);
    }

    [Fact]
    public void Refresh_RefillsWhenConnected_OnlyClearsWhenNot()
    {
      Connect(StartGame("Locomotion.session"));
      ListBox list = Find<ListBox>("behaviorsList");
      Find<Button>("refreshBehaviorsButton").PerformClick();
      // Refresh empties the list at once, and the new list only arrives while the loop is pumped.
      Assert.Empty(list.Items);
      Pump(() => list.Items.Count > 0);
      Assert.Equal(2, list.Items.Count);

      Find<Button>("connectButton").PerformClick();
      Find<Button>("refreshBehaviorsButton").PerformClick();
      // This condition is never true, so it simply pumps for 300 ms to let any stray reply arrive.
      Pump(() => false, 300);
      Assert.Empty(list.Items);
    }

    [Fact]
    public void Attach_AppliesSamplesToVariablesStatesAndPose()
    {
      Connect(StartGame("Locomotion.session"));
      Attach(0);
      Pump(() => NewOutput.Contains("Node Changed: Walk") && m_character.Pose != null && m_character.Pose.Count == 2);

      Assert.StartsWith("Remote simulation started on behavior Locomotion" + Environment.NewLine, NewOutput);
      Assert.Contains("[0]\tVariable Changed: grounded to (1)", NewOutput);
      Assert.Contains("[0]\tNode Changed: Idle", NewOutput);
      // Timestamps are the sample index over the default 30 samples per second: 1/30 shows as
      // 0.033 and 2/30 as 0.067.
      Assert.Contains("[0.033]\tVariable Changed: speed to (1.5)", NewOutput);
      Assert.Contains("[0.033]\tTransition Changed: IdleToWalk", NewOutput);
      Assert.Contains("[0.067]\tVariable Changed: target to (1, 0, 2, 0)", NewOutput);
      Assert.Contains("[0.067]\tNode Changed: Walk", NewOutput);

      Assert.Equal(2.5, Variable("speed").Value);
      Assert.Equal(1, Variable("grounded").Value);
      Assert.Equal(255, Variable("gait").Value);
      Assert.Equal(-1, Variable("lean").Value);
      Assert.Equal(-1, Variable("turn").Value);
      Assert.Equal(65535, Variable("stride").Value);
      Assert.Equal(-2, Variable("steps").Value);
      Assert.Equal(4294967295, Variable("seed").Value);
      // A VECTOR4 variable is checked in VecValue, not Value.
      Assert.Equal(new float[] { 1, 0, 2, 0 }, Variable("target").VecValue);

      // While samples arrive, the pose comes from the game, so local pose computing stays locked.
      Assert.True(m_character.PoseComputeLocked);
      Assert.Equal(1f, m_character.Pose[1].m_translation.y);
      Assert.Equal("Walk", m_character.ActiveStates.Single().Name);
    }

    [Fact]
    public void Attach_WithNothingSelected_DoesNothing()
    {
      Connect(StartGame("Locomotion.session"));
      Find<Button>("connectBehaviorButton").PerformClick();
      Pump(() => false, 500);
      // Empty output means no simulation was started and no sample was logged.
      Assert.Equal("", NewOutput);
      Assert.Null(m_character.Pose);
    }

    [Fact]
    public void Attach_DropsNodesOutOfStep_KeepsTransitionsPastStates()
    {
      string session = Path.GetTempFileName();
      File.WriteAllLines(session, new string[]
      {
        "behavior Locomotion 1",
        "sample Locomotion words=0:1069547520 quads= nodes=Locomotion/0/Idle stateIds=0,1 transitions= pose=0/0/0/0/0/0/1",
        "sample Locomotion words=2:7 quads= nodes=Locomotion/0/Idle stateIds=0 transitions=0/10/1/0/0,0/11/2/1/1 pose=0/0/0/0/0/0/1",
      });
      Connect(StartGame(session));
      Attach(0);
      // words=2:7 in the second sample writes 7 to variable index 2, gait, so this wait ends once
      // that sample has been applied.
      Pump(() => Variable("gait").Value == 7);
      Assert.Equal(7, Variable("gait").Value);
      Assert.Equal(0, Variable("speed").Value);
      // State id 0 of the last sample must give one active slot holding null, since no state of
      // the graph matches it.
      Assert.Equal(new hkState[] { null }, m_character.ActiveStates);
      // Both transitions of the last sample are expected, even though its state was not found.
      Assert.Equal(new[] { "IdleToWalk", "WalkToRun" }, m_character.ActiveTransitions.Select(t => t.Name));
    }

    [Fact]
    public void Detach_ByButtonAndByMessage_StopsSamples()
    {
      Connect(StartGame("Locomotion.session"));
      Attach(0);
      Pump(() => Variable("grounded").Value == 1);
      Find<Button>("dettachButton").PerformClick();
      // If no more samples are applied after the detach, this value must not change during the
      // next 300 ms of pumping.
      double speed = Variable("speed").Value;
      Pump(() => false, 300);
      Assert.EndsWith("Remote simulation stopped." + Environment.NewLine, NewOutput);
      Assert.Equal(speed, Variable("speed").Value);

      // This is reset so the wait below ends only after the reattached stream has delivered a
      // sample.
      Variable("grounded").Value = 0;
      Attach(0);
      Pump(() => Variable("grounded").Value == 1);
      // This is the same detach, sent through the message pump instead of the button.
      hkMessagePump.Send(null, "DetachRemoteBehavior", null, null, null);
      speed = Variable("speed").Value;
      Pump(() => false, 300);
      Assert.EndsWith("Remote simulation stopped." + Environment.NewLine, NewOutput);
      Assert.Equal(speed, Variable("speed").Value);
    }

    [Fact]
    public void Disconnect_UnlocksEveryViewportCharacter()
    {
      Connect(StartGame("Locomotion.session"));
      Attach(0);
      Pump(() => m_character.Pose != null && m_character.Pose.Count == 2);
      Assert.True(m_character.PoseComputeLocked);

      Find<Button>("connectButton").PerformClick();
      // These are checked right after the click with no pumping, so disconnecting must update
      // status, button text and locks at once.
      Assert.Equal("Not Connected", Status);
      Assert.Equal("Connect", Find<Button>("connectButton").Text);
      Assert.False(m_character.PoseComputeLocked);
    }

    [Fact]
    public void Close_LeavesThePumpTheSingletonAndTheNetwork()
    {
      Assert.Same(m_dialog, ConnectDialog.s_SingletonDialog);
      Connect(StartGame("Locomotion.session"));
      ListBox list = Find<ListBox>("behaviorsList");
      // The list is cleared so that any later fill could only come from a game connecting in.
      list.Items.Clear();
      m_dialog.Close();
      // After Close this message must log nothing, which shows the dialog has left the message
      // pump.
      hkMessagePump.Send(null, "DetachRemoteBehavior", null, null, null);
      Assert.Equal("", NewOutput);
      Assert.Null(ConnectDialog.s_SingletonDialog);
      Assert.False(ConnectDialog.s_ConnectDialogOpen);

      // The game connects in to the tool's own listening port; with the dialog closed, the list
      // must stay empty for the whole 500 ms.
      StartGame("Locomotion.session", "127.0.0.1:" + Havok.hbtHavokEnvironment.getInstance().getPort());
      Pump(() => list.Items.Count > 0, 500);
      Assert.Empty(list.Items);
    }

    [Fact]
    public void Idle_WhileConnectedWithNothingQueued_WaitsForServer()
    {
      Connect(StartGame("Locomotion.session"));
      Assert.Equal("Connected to remote server", Status);
      // This raises Idle 51 times with no message pumping in between; by then the status must have
      // turned to waiting.
      for (int i = 0; i <= 50; i++)
      {
        s_raiseIdle.Invoke(null, new object[] { EventArgs.Empty });
      }
      Assert.Equal("Waiting for server...", Status);
    }

    [Fact]
    public void Listen_AfterDisconnect_PicksUpAGameThatConnectsIn()
    {
      Connect(StartGame("Locomotion.session"));
      Find<Button>("connectButton").PerformClick();
      Find<ListBox>("behaviorsList").Items.Clear();

      // After a disconnect, a game that connects in to the listening port must fill the list
      // without any Connect click.
      StartGame("Locomotion.session", "127.0.0.1:" + Havok.hbtHavokEnvironment.getInstance().getPort());
      Pump(() => Find<ListBox>("behaviorsList").Items.Count > 0);
      Assert.Equal("Connected to remote server", Status);
      Assert.Equal(2, Find<ListBox>("behaviorsList").Items.Count);
    }
  }
}
