/*
 * Connects to a remote simulation over a socket, lists the behaviors it reports, attaches to one
 * and mirrors each incoming frame into the current viewport character: variable values, active
 * states and transitions, and pose transforms. The constructor initializes the network and
 * registers FindBehaviorCallback and VarCallback with Havok.Methods; the Connect button then calls
 * StartNetworkPoll, which installs this form as a message filter and idle handler. Socket window
 * messages reach PreFilterMessage or WndProc and are passed to the network library, and callback
 * results arrive in the two callbacks. VarCallback queues a character and its transforms, and
 * OnApplicationIdle drains one queued frame per idle pass. Closing the form removes the filter,
 * idle handler and timer and clears the static singleton fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Collections;

using Havok;

namespace LanroRen
{
  /// <summary>
  /// Summary description for ConnectDialog.
  /// </summary>
  public class ConnectDialog : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
  {
    /// <summary>
    /// Idle-pass thresholds for OnApplicationIdle: after more than 50 consecutive idle passes while
    /// connected with nothing queued, the status reads "Waiting for server...". Past 10000 and
    /// 20000 the handler returns before that assignment, so the label keeps whatever it last
    /// showed.
    /// </summary>
    private const int maxIdleWarn = 50;
    private const int maxIdleError = 10000;
    private const int maxIdleErrorQuit = 20000;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ListBox behaviorsList;
    private System.Windows.Forms.Button refreshBehaviorsButton;
    private System.Windows.Forms.Button connectBehaviorButton;
    private System.Windows.Forms.Button connectButton;
    private System.Windows.Forms.TextBox remoteMachineText;
    private System.Windows.Forms.TextBox remotePortText;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label statusLabel;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.Label hostPortText;
    private Button dettachButton;
    
    /// <summary>
    /// Set in the constructor and cleared in ConnectDialog_FormClosing, so other code can reach the
    /// open dialog and test whether one exists.
    /// </summary>
    public static ConnectDialog s_SingletonDialog;
    public static bool s_ConnectDialogOpen;

    /// <summary>
    /// Created and started in the constructor with a 1000 ms interval, and stopped when the form
    /// closes.
    /// </summary>
    private System.Windows.Forms.Timer m_AutoConnectTimer;
    /// <summary>
    /// Parallel queues: index i of this list pairs with index i of m_curTransformQueue. VarCallback
    /// appends to both together and OnApplicationIdle removes index 0 from both together, so their
    /// lengths must stay equal.
    /// </summary>
    private List<LanroRen.Viewport.hkViewportCharacter> m_curViewportCharQueue = new List<LanroRen.Viewport.hkViewportCharacter>();
    private List<List<Havok.hkTransform>> m_curTransformQueue = new List<List<Havok.hkTransform>>();
    /// <summary>
    /// Holds the ids matching behaviorsList.Items by position; connectBehaviorButton_Click looks up
    /// the selected list index here.
    /// </summary>
    private List<int> m_behaviorIds = new List<int>();
    /// <summary>
    /// State names and transition names from the previous frame, compared against each new frame so
    /// that changes are logged only when the active set differs.
    /// </summary>
    private List<string> m_LastActiveNodes = new List<string>();
    private List<string> m_LastActiveTransitions = new List<string>();
    /// <summary>
    /// Predicate handed to hkDataStore.GetChildObjects so that only float variables are collected.
    /// </summary>
    private hkDataStore.ChildObjectTesterCallback variableObjectTester = new hkDataStore.ChildObjectTesterCallback(VariableObjectTester);
    /// <summary>
    /// Keyed by viewport character; each value is that character's variable list, built on first
    /// use in updateVariables and reused on later frames.
    /// </summary>
    private Hashtable m_variableCaches = new Hashtable();

    /// <summary>
    /// Set true by StartNetworkPoll; until then the idle poll does not step the network.
    /// </summary>
    private bool networkPoll = false;
    private bool m_bConnected = false;
    /// <summary>
    /// Counts VarCallback calls and is reset to 0 on attach; it drives the timestamps in log
    /// messages.
    /// </summary>
    private int m_frame = 0;
    /// <summary>
    /// While false, VarCallback only advances the frame counter and returns.
    /// </summary>
    private bool m_isAttached = false;

    private int idleCount = 0;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectDialog));
			this.behaviorsList = new System.Windows.Forms.ListBox();
			this.refreshBehaviorsButton = new System.Windows.Forms.Button();
			this.connectBehaviorButton = new System.Windows.Forms.Button();
			this.connectButton = new System.Windows.Forms.Button();
			this.remoteMachineText = new System.Windows.Forms.TextBox();
			this.remotePortText = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.dettachButton = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.hostPortText = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// behaviorsList
			// 
			this.behaviorsList.FormattingEnabled = true;
			this.behaviorsList.Location = new System.Drawing.Point(19, 123);
			this.behaviorsList.Name = "behaviorsList";
			this.behaviorsList.Size = new System.Drawing.Size(350, 186);
			this.behaviorsList.TabIndex = 0;
			// 
			// refreshBehaviorsButton
			// 
			this.refreshBehaviorsButton.Location = new System.Drawing.Point(19, 315);
			this.refreshBehaviorsButton.Name = "refreshBehaviorsButton";
			this.refreshBehaviorsButton.Size = new System.Drawing.Size(113, 28);
			this.refreshBehaviorsButton.TabIndex = 1;
			this.refreshBehaviorsButton.Text = "Refresh";
			this.refreshBehaviorsButton.UseVisualStyleBackColor = true;
			this.refreshBehaviorsButton.Click += new System.EventHandler(this.refreshBehaviorsButton_Click);
			// 
			// connectBehaviorButton
			// 
			this.connectBehaviorButton.Location = new System.Drawing.Point(138, 315);
			this.connectBehaviorButton.Name = "connectBehaviorButton";
			this.connectBehaviorButton.Size = new System.Drawing.Size(113, 28);
			this.connectBehaviorButton.TabIndex = 2;
			this.connectBehaviorButton.Text = "Attach";
			this.connectBehaviorButton.UseVisualStyleBackColor = true;
			this.connectBehaviorButton.Click += new System.EventHandler(this.connectBehaviorButton_Click);
			// 
			// connectButton
			// 
			this.connectButton.Location = new System.Drawing.Point(257, 73);
			this.connectButton.Name = "connectButton";
			this.connectButton.Size = new System.Drawing.Size(113, 28);
			this.connectButton.TabIndex = 3;
			this.connectButton.Text = "Connect";
			this.connectButton.UseVisualStyleBackColor = true;
			this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
			// 
			// remoteMachineText
			// 
			this.remoteMachineText.Location = new System.Drawing.Point(19, 47);
			this.remoteMachineText.Name = "remoteMachineText";
			this.remoteMachineText.Size = new System.Drawing.Size(232, 20);
			this.remoteMachineText.TabIndex = 4;
			// 
			// remotePortText
			// 
			this.remotePortText.Location = new System.Drawing.Point(257, 47);
			this.remotePortText.Name = "remotePortText";
			this.remotePortText.Size = new System.Drawing.Size(112, 20);
			this.remotePortText.TabIndex = 5;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(16, 30);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(159, 13);
			this.label1.TabIndex = 6;
			this.label1.Text = "Name of machine to connect to:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(254, 30);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(29, 13);
			this.label2.TabIndex = 7;
			this.label2.Text = "Port:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(16, 81);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(40, 13);
			this.label3.TabIndex = 8;
			this.label3.Text = "Status:";
			// 
			// statusLabel
			// 
			this.statusLabel.AutoSize = true;
			this.statusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.statusLabel.ForeColor = System.Drawing.SystemColors.Desktop;
			this.statusLabel.Location = new System.Drawing.Point(62, 79);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(94, 15);
			this.statusLabel.TabIndex = 9;
			this.statusLabel.Text = "Disconnected";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.dettachButton);
			this.groupBox1.Controls.Add(this.statusLabel);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.remotePortText);
			this.groupBox1.Controls.Add(this.remoteMachineText);
			this.groupBox1.Controls.Add(this.connectButton);
			this.groupBox1.Controls.Add(this.connectBehaviorButton);
			this.groupBox1.Controls.Add(this.refreshBehaviorsButton);
			this.groupBox1.Controls.Add(this.behaviorsList);
			this.groupBox1.Location = new System.Drawing.Point(8, 63);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(384, 355);
			this.groupBox1.TabIndex = 10;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Listen to remote Game/Server";
			// 
			// dettachButton
			// 
			this.dettachButton.Location = new System.Drawing.Point(256, 315);
			this.dettachButton.Name = "dettachButton";
			this.dettachButton.Size = new System.Drawing.Size(113, 28);
			this.dettachButton.TabIndex = 10;
			this.dettachButton.Text = "Detach";
			this.dettachButton.UseVisualStyleBackColor = true;
			this.dettachButton.Click += new System.EventHandler(this.dettachButton_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.hostPortText);
			this.groupBox2.Location = new System.Drawing.Point(8, 12);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(383, 45);
			this.groupBox2.TabIndex = 11;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "My Port Number";
			// 
			// hostPortText
			// 
			this.hostPortText.AutoSize = true;
			this.hostPortText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.hostPortText.ForeColor = System.Drawing.SystemColors.Desktop;
			this.hostPortText.Location = new System.Drawing.Point(16, 18);
			this.hostPortText.Name = "hostPortText";
			this.hostPortText.Size = new System.Drawing.Size(32, 15);
			this.hostPortText.TabIndex = 0;
			this.hostPortText.Text = "Port:";
			// 
			// ConnectDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(402, 428);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ConnectDialog";
			this.Text = "Connect";
			this.Load += new System.EventHandler(this.ConnectDialog_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConnectDialog_FormClosing);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

    /// <summary>
    /// Every write also updates the status label and the Connect/Disconnect caption, so assigning
    /// this property is what keeps the UI in step with the connection.
    /// </summary>
    private bool Connected
    {
      get
      {
        return m_bConnected;
      }
      set
      {
        m_bConnected = value;
        statusLabel.Text = m_bConnected ? "Connected to remote server" : "Not Connected";
        connectButton.Text = m_bConnected ? "Disconnect" : "Connect";
      }
    }
        
    /// <summary>
    /// InitializeComponent must run first, because Populate and the Connected setter write to
    /// controls it creates.
    /// </summary>
    public ConnectDialog()
      // Required for Windows Form Designer support
    {
      InitializeComponent();
      s_ConnectDialogOpen = true;
      s_SingletonDialog = this;

      // The network is initialized before the callbacks are registered and before any connect
      // attempt made through StartNetworkPoll.
      Havok.Methods.InitializeNetwork();
      Havok.Methods.SetVariableUpdateCallback(new Havok.Methods.VariableUpdateCallback(VarCallback));
      Havok.Methods.SetFindBehaviorCallback(new Havok.Methods.FindBehaviorCallback(FindBehaviorCallback));

      if (m_AutoConnectTimer == null)
      {
        m_AutoConnectTimer = new System.Windows.Forms.Timer();
        m_AutoConnectTimer.Interval = 1000;
        m_AutoConnectTimer.Tick += OnTryAutoConnect;
      }
      m_AutoConnectTimer.Start();

      // Default target; connectButton_Click reads these fields, and the port text goes through
      // Convert.ToInt32, which throws on text that is not a whole number.
      remoteMachineText.Text = "localhost";
      remotePortText.Text = "25001";

      // Behaviors
      Populate();

      // Subscribes OnMessage so that a detach requested elsewhere reaches this dialog;
      // ConnectDialog_FormClosing removes it.
      hkMessagePump.AddReceiver(new hkMessagePump.Callback(OnMessage));
    }

    // called when a DetachRemoteBehavior is sent through the message pump because of a potential DetachRemoteBehavior outside of this class.
    public object OnMessage(object sender, string message, object parm1, object parm2, object parm3)
    {
        // Any other message is ignored; null is always returned.
        if (message == "DetachRemoteBehavior")
            this.Detach();
        return null;
    }

    /// <summary>
    /// Shows the local broadcast port when the environment instance exists, then sets Connected to
    /// false, which replaces the designer text with "Not Connected".
    /// </summary>
    private void Populate()
    {
      Havok.hbtHavokEnvironment hbt = Havok.hbtHavokEnvironment.getInstance();
      if (hbt != null)
      {
        int port = hbt.getPort();
        hostPortText.Text = "HBT is broadcasting on port " +  port.ToString() + ".";
      }
      Connected = false;
    }
            
    private void OnTryAutoConnect(object obj, EventArgs ea)
    {
    }

    /// <summary>
    /// Called on every idle pass; the network is stepped only after StartNetworkPoll has turned
    /// polling on.
    /// </summary>
    private void NetworkPoll()
    {
      if (networkPoll)
      {
        Havok.Methods.ProcessNetworkStep();
      }
    }

    /// <summary>
    /// Socket messages delivered straight to this window are handled here: the library receives
    /// LParam and is stepped at once, and base.WndProc is skipped so default processing never sees
    /// them.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      if (m.Msg == 0x1634 /*WM_SOCKET*/)
      {
        Havok.Methods.NetworkMsgCallback(m.LParam);
        Havok.Methods.ProcessNetworkStep();
        return;
      }

      base.WndProc(ref m);
    }

    /// <summary>
    /// Runs as an application message filter before dispatch. Returning true consumes the message,
    /// so it never reaches WndProc; in that case the network step comes from the idle poll instead.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
      if (m.Msg == 0x1634 /*WM_SOCKET*/)
      {
        Havok.Methods.NetworkMsgCallback(m.LParam);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Drains at most one queued frame per idle event: with three frames queued, three idle passes
    /// are needed. The pose computation is locked before the synced transforms are applied, and
    /// Disconnect or Detach unlocks it.
    /// </summary>
    private void OnApplicationIdle(object sender, EventArgs e)
    {
      NetworkPoll();
      if (m_curViewportCharQueue.Count > 0)
      {
        idleCount = 0;
        LanroRen.Viewport.hkViewportCharacter vc = m_curViewportCharQueue[0];
        vc.LockPoseCompute(true);      
        vc.ComputeSyncedTransformsForCharacter(m_curTransformQueue[0]);
        hkMessagePump.Send(this, "RenderPose", null, null, null);
        m_curTransformQueue.RemoveAt(0);
        m_curViewportCharQueue.RemoveAt(0);
      }
      else
      if (Connected)
      {
        // Counts consecutive idle passes with an empty queue while connected; only processing a
        // queued frame resets it.
        idleCount++;
        if (idleCount > maxIdleErrorQuit)
        {
          return;
        }

        if (idleCount > maxIdleError)
        {
          return;
        }

        if (idleCount > maxIdleWarn)
          statusLabel.Text = "Waiting for server...";
      }
    }

    private void StartNetworkPoll()
    {
      // Tell the library not to call back while we're connecting
      // NOTE: Library at this point only supports one connection
      Havok.Methods.SupressPollForNewClient(true);
      // Removed first, like the idle handler below, so that closing removes the only one.
      Application.RemoveMessageFilter(this);
      Application.AddMessageFilter(this);
      // The filter is installed before ConnectNetwork, so socket messages raised during the
      // connect are already caught.
      Havok.Methods.ConnectNetwork(this.Handle, remoteMachineText.Text, Convert.ToInt32(remotePortText.Text));
      networkPoll = true;
      Application.Idle -= new EventHandler(this.OnApplicationIdle);
      Application.Idle += new EventHandler(this.OnApplicationIdle);
    }

    /// <summary>
    /// Receiving a behavior list marks the dialog connected. The list box and the id list are both
    /// rebuilt in order, so item i matches m_behaviorIds[i] only when activeNodes and ids have the
    /// same count.
    /// </summary>
    private void FindBehaviorCallback(List<string> activeNodes, List<int> ids)
    {
      Connected = true;
      m_behaviorIds.Clear();
      behaviorsList.Items.Clear();

      foreach (string s in activeNodes)
      {
        behaviorsList.Items.Add(s);
      }

      foreach (int id in ids)
      {
        m_behaviorIds.Add(id);
      }
    }

    /// <summary>
    /// Returns 1 for an hkFloatVariable and 0 for anything else; GetChildObjects uses it to select
    /// objects.
    /// </summary>
    public static int VariableObjectTester(object pObj)
    {
        if (pObj is hkFloatVariable)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Handles one remote frame. The time uses the frame count before the increment: at 30 samples
    /// per second, frame 45 gives 45 / 30 = 1.5 s. In frame mode the log prints m_frame after the
    /// increment. The config value is unboxed as an int and then converted to float.
    /// </summary>
    private void VarCallback(List<int> wordIdx, List<int> wordStack, List<int> quadIdx, List<Havok.hkVector4> quadStack, List<string> activeNodes, List<int> activeStateIds, List<int> activeTransitionInfo, List<Havok.hkTransform> transforms)
    {
        Connected = true;

        float samplesPerSecond = (int)hkDataStore.Config.GetValue("Playback.SamplesPerSecond");
        float secondsPerSample = 1 / samplesPerSecond;
        float curTime = secondsPerSample * m_frame;
        double curTimeRounded = Math.Round(curTime, 3);
        m_frame++;

        if (!m_isAttached)
            return;

        // Each active state takes three strings in activeNodes, with the state name third, and
        // each transition takes five ints. For example, 2 states need 6 node strings, and 10 ints
        // describe 2 transitions; frames with any other shape are dropped.
        if (activeStateIds.Count * 3 != activeNodes.Count || activeTransitionInfo.Count % 5 != 0) // data corruption occurs!
            return;

        LanroRen.Viewport.hkViewportCharacter currentCharacter = LanroRen.Viewport.hkViewportContainer.CurrentViewportCharacter;
        if (currentCharacter != null && currentCharacter.Character.QuickDeref(0) != null)
        {
            string timeDisplayUnits = (string)hkDataStore.Config.GetValue("Playback.TimeDisplayUnits");
            bool displayTimeInFrames = timeDisplayUnits != null && timeDisplayUnits == "Frames";
            updateVariables(wordIdx, wordStack, quadIdx, quadStack, currentCharacter, curTimeRounded, displayTimeInFrames);

            List<hkState> states = new List<hkState>();
            List<hkTransition> transitions = new List<hkTransition>();
            List<hkBehaviorGraph> behaviors = new List<hkBehaviorGraph>();

            hkBehaviorGraph rootBehaviorGraph = currentCharacter.Character.QuickDeref(0).Behavior.QuickDeref(0);
            if (rootBehaviorGraph != null)
            {
                // Starts true when the transition count changed, and otherwise turns true at the
                // first matched transition whose name differs from the name at the same position
                // last frame.
                bool isTransitionDifferent = activeTransitionInfo.Count / 5 != m_LastActiveTransitions.Count;
                // Within each group of five, index 1 is the event id, 2 the target state id, 3 the
                // source state id and 4 the priority; index 0 is not read. A graph transition
                // whose first StateFrom is missing never matches, and every graph transition that
                // matches a group is added.
                for (int i = 0; i < activeTransitionInfo.Count; i += 5)
                {
                    for (int j = 0; j < rootBehaviorGraph.Transitions.RefCount; j++)
                    {
                        hkTransition t = rootBehaviorGraph.Transitions.Deref(j);
                        Havok.hkbStateMachine.TransitionInfo info = t.TransitionInfo;
                        if (info != null)
                        {
                            bool stateFromMatches = t.StateFrom.RefCount > 0 ? t.StateFrom.Deref(0).StateCLI.m_stateId == activeTransitionInfo[i + 3] : false;
                            int eventId = info.m_eventId;
                            if (activeTransitionInfo[i + 1] == eventId)
                                if (stateFromMatches && activeTransitionInfo[i + 2] == t.StateTo.Deref(0).StateCLI.m_stateId && activeTransitionInfo[i + 4] == info.m_priority)
                                {
                                    transitions.Add(t);
                                    if (!isTransitionDifferent && t.Name != m_LastActiveTransitions[i / 5])
                                        isTransitionDifferent = true;
                                }
                        }
                    }
                }
                // The remembered names are replaced and each one is logged, so a change in a
                // single name re-logs the whole current set.
                if (isTransitionDifferent)
                {
                    m_LastActiveTransitions.Clear();
                    foreach (hkTransition t in transitions)
                    {
                        m_LastActiveTransitions.Add(t.Name);
                        hkDataStore.SimulationOutput.AddMessage("[" + (displayTimeInFrames ? m_frame : curTimeRounded) + "]\tTransition Changed: " + t.Name);
                    }
                }
            }

            hkRefFile rootFile = LanroRen.Viewport.hkViewportContainer.CurrentViewportCharacter.Character.QuickDeref(0).BehaviorFile.QuickDeref(0);
            if (rootFile != null)
            {
                // isStateSame is true while the node list still matches the previous one: it starts
                // true only when the counts agree and turns false at the first changed state name. A
                // false value is what triggers the log below.
                bool isStateSame = activeNodes.Count / 3 == m_LastActiveNodes.Count;
                // For each active state, items with that name are looked up in the behavior file,
                // and the first hkState whose StateID equals the remote id is taken. Its root
                // behavior is added to behaviors at the same time, which keeps the two lists
                // parallel.
                for (int i = 0; i < activeStateIds.Count; i++)
                {
                    string stateName = activeNodes[i * 3 + 2];
                    int stateId = activeStateIds[i];
                    List<hkIRefFileItem> possibleStates = rootFile.EnumItems(null, stateName, 1, -1);
                    if (possibleStates.Count > 0)
                    {
                        for(int j = 0; j < possibleStates.Count; j++)
                        {
                            hkState state = possibleStates[j] as hkState;
                            if (state != null)
                            {
                                hkBehaviorGraph behavior = hkDataStore.GetRootBehavior(state);
                                hkDataStore.GetRootBehaviorCLI(state);
                                if (state.StateID == stateId)
                                {
                                    states.Add(state);
                                    behaviors.Add(behavior);
                                    break;
                                }
                            }
                        }
                    }
                    if(isStateSame)
                    if (activeNodes[i * 3 + 2] != m_LastActiveNodes[i])
                        isStateSame = false;
                }
                // As with transitions, any difference re-logs every current node name.
                if (!isStateSame)
                {
                    m_LastActiveNodes.Clear();
                    for (int i = 2 /*skip behavior and state id */; i < activeNodes.Count; i += 3)
                    {
                        m_LastActiveNodes.Add(activeNodes[i]);
                        hkDataStore.SimulationOutput.AddMessage("[" + (displayTimeInFrames ? m_frame : curTimeRounded) + "]\tNode Changed: " + activeNodes[i]);
                    }
                }
                if (states.Count > 0 && states.Count == behaviors.Count)
                {
                    // Transitions is padded with nulls up to the number of states. Any state slot
                    // whose index holds a transition has its state cleared, so each index carries
                    // either a state or a transition; transitions past the states have no state.
                    while (transitions.Count < states.Count)
                    {
                        transitions.Add(null);
                    }
                    for (int i = 0; i < states.Count; i++)
                    {
                        hkTransition t = transitions[i];
                        if (t != null)
                        {
                            states[i] = null;
                        }
                    }
                    // For example, with 3 states and 1 transition, receivers get transitions [t,
                    // null, null] and states [null, s1, s2], together with the 3 behaviors.
                    hkMessagePump.Send(this, "StateOrTransitionChanged", behaviors, states, transitions);
                    currentCharacter.RecordCustomActiveState(behaviors, states, transitions);
                }
            }

            // Hold on to these stacks so we can push them to the Viewport which will do the actual rendering.
            m_curViewportCharQueue.Add(currentCharacter);
            // OnApplicationIdle later pairs this character with these transforms to compute and
            // render the pose.
            m_curTransformQueue.Add(transforms);

            // Show Debug Console
            hkDataStore.SimulationOutput.ShowMe();
        }
    }

    /// <summary>
    /// Copies remote variable values into the character's float variables. Each variable's remote
    /// index is looked up by name in its root behavior graph. Scalar values are found by position
    /// in wordIdx and read from wordStack at the same position, and vector values the same way
    /// through quadIdx and quadStack. A variable found in wordIdx is never checked in quadIdx.
    /// </summary>
    private void updateVariables(List<int> wordIdx, List<int> wordStack, List<int> quadIdx, List<Havok.hkVector4> quadStack, LanroRen.Viewport.hkViewportCharacter currentCharacter, double curTime, bool displayTimeInFrames)
    {
        List<object> variables = m_variableCaches[currentCharacter] as List<object>;
        if (variables == null)
        {
            variables = hkDataStore.GetChildObjects(currentCharacter.Character.QuickDeref(0), variableObjectTester, true);
            m_variableCaches[currentCharacter] = variables;
        }

        // Changes no larger than this value are applied and still announced with DataChange, but
        // they are not logged.
        float threshold = (float)hkDataStore.Config.GetValue("General.SdkVariableMonitorThreshold");

        for (int i = 0; i < variables.Count; i++)
        {
            hkFloatVariable pVar = variables[i] as hkFloatVariable;
            Havok.hkbBehaviorGraph behaviorGraph = hkDataStore.GetRootBehaviorCLI(pVar);
            int varIdx = Havok.Methods.getVariableIndex(behaviorGraph, pVar.Name);

            if (wordIdx.Contains(varIdx))
            {
                int stackIdx = wordIdx.IndexOf(varIdx);
                int value = wordStack[stackIdx];

                double oldValue = pVar.Value;
                // Undo recording is switched off around the assignment and switched back on right
                // after it.
                hkUndoSystem.Disable();
                // The raw 32-bit word is reinterpreted through a pointer to its first bytes. On a
                // little-endian machine, 300 read as UINT8 gives its low byte, 44, and the bit
                // pattern of 1.0f read as FLOAT gives 1.0. BOOL tests only the first byte, and
                // other types use the int as is.
                switch (pVar.VariableType)
                {
                    case hkVariableTypeEnum.BOOL:
                        unsafe
                        {
                            bool scaleValue = *((sbyte*)&value) != 0;
                            pVar.Value = scaleValue ? 1 : 0;
                        }
                        break;

                    case hkVariableTypeEnum.FLOAT:
                        unsafe
                        {
                            float scaleValue = *((float*)&value);
                            pVar.Value = scaleValue;
                        }
                        break;

                    case hkVariableTypeEnum.UINT8:
                        unsafe
                        {
                            byte scaleValue = *((byte*)&value);
                            pVar.Value = scaleValue;
                        }
                        break;


                    case hkVariableTypeEnum.INT8:
                        unsafe
                        {
                            sbyte scaleValue = *((sbyte*)&value);
                            pVar.Value = scaleValue;
                        }
                        break;


                    case hkVariableTypeEnum.UINT16:
                        unsafe
                        {
                            ushort scaleValue = *((ushort*)&value);
                            pVar.Value = scaleValue;
                        }
                        break;


                    case hkVariableTypeEnum.INT16:
                        unsafe
                        {
                            short scaleValue = *((short*)&value);
                            pVar.Value = scaleValue;
                        }
                        break;


                    case hkVariableTypeEnum.UINT32:
                        unsafe
                        {
                            uint scaleValue = *((uint*)&value);
                            pVar.Value = scaleValue;
                        }
                        break;

                    default:
                        pVar.Value = value;
                        break;
                }
                hkUndoSystem.Enable();
                // show only variable changes higher than the selected threshold
                if (Math.Abs(oldValue - pVar.Value) > threshold)
                    hkDataStore.SimulationOutput.AddMessage("[" + (displayTimeInFrames ? m_frame : curTime) + "]\tVariable Changed: " + pVar.Name + " to (" + (float)pVar.Value + ")");

                // The DataChange notice is sent for every matched variable, whether or not the
                // change was logged.
                hkMessagePump.Send(null, "DataChange", pVar, "Name", -1);
            }
            else if (quadIdx.Contains(varIdx))
            {
                int stackIdx = quadIdx.IndexOf(varIdx);
                Havok.hkVector4 v = quadStack[stackIdx];
                // The change is logged when any one of the four components moved by more than the
                // threshold; all four are then copied.
                if (Math.Abs(pVar.VecValue[0] - v.x) > threshold || Math.Abs(pVar.VecValue[1] - v.y) > threshold || Math.Abs(pVar.VecValue[2] - v.z) > threshold || Math.Abs(pVar.VecValue[3] - v.w) > threshold )
                    hkDataStore.SimulationOutput.AddMessage("[" + (displayTimeInFrames ? m_frame : curTime) + "]\tVariable Changed: " + pVar.Name + " to (" + v.x + ", " + v.y + ", " + v.z + ", " + v.w + ")");
                pVar.VecValue[0] = v.x;
                pVar.VecValue[1] = v.y;
                pVar.VecValue[2] = v.z;
                pVar.VecValue[3] = v.w;

                hkMessagePump.Send(null, "DataChange", pVar, "Name", -1);
            }

        }
    }

    /// <summary>
    /// The new list arrives later through FindBehaviorCallback, which also rebuilds the id list.
    /// </summary>
    private void refreshBehaviorsButton_Click(object sender, EventArgs e)
    {
      behaviorsList.Items.Clear();
      
      if (Connected)
      {
        Havok.Methods.RequestBehaviorList();
      }
    }

    /// <summary>
    /// Attaching switches playback to network mode and resets the frame counter, so timestamps
    /// restart at 0 for the newly attached behavior.
    /// </summary>
    private void connectBehaviorButton_Click(object sender, EventArgs e)
    {
      int idx = behaviorsList.SelectedIndex;
      if (idx >= 0 && idx < behaviorsList.Items.Count)
      {
        hkMessagePump.Send(this, "SetUsingPlaybackModeNetwork", true, null, null);
        Havok.Methods.AttachToBehaviorName(behaviorsList.Items[idx] as string, m_behaviorIds[idx]);
        this.m_isAttached = true;
        this.m_frame = 0;
        hkDataStore.SimulationOutput.AddMessage("Remote simulation started on behavior " + (behaviorsList.Items[idx] as string));
      }
    }

    /// <summary>
    /// Before a new attempt the existing network is disconnected. Connected stays false until a
    /// callback reports data.
    /// </summary>
    private void connectButton_Click(object sender, EventArgs e)
    {
      if (!Connected)
      {
        Havok.Methods.DisconnectNetwork();
        StartNetworkPoll();
      }
      else
      {
        Disconnect();
      }
    }


    /// <summary>
    /// Re-enables detection of new clients and unlocks pose computation on every viewport
    /// character, not only the current one.
    /// </summary>
    private void Disconnect()
    {
      if (Connected)
      {
        Havok.Methods.DisconnectNetwork();
        Connected = false;
      }

      // Tell the library it's ok to detect new connections
      Havok.Methods.SupressPollForNewClient(false);

      foreach (LanroRen.Viewport.hkViewportCharacter vpc in LanroRen.Viewport.hkViewportContainer.ViewportCharacters)
      {
        if (vpc != null)
        {
          vpc.LockPoseCompute(false);
        }
      }
    }

    /// <summary>
    /// Detaches from the pump, disconnects, and then tears down the polling hooks.
    /// </summary>
    private void ConnectDialog_FormClosing(object sender, FormClosingEventArgs e)
    {
      hkMessagePump.RemoveReceiver(new hkMessagePump.Callback(OnMessage));
      Disconnect();
      // The closed dialog stops polling: the filter, idle handler and timer no longer hold it.
      Application.RemoveMessageFilter(this);
      Application.Idle -= new EventHandler(this.OnApplicationIdle);
      m_AutoConnectTimer.Stop();
      s_SingletonDialog = null;
      s_ConnectDialogOpen = false;
    }

    private void dettachButton_Click(object sender, EventArgs e)
    {
      Detach();
    }

    /// <summary>
    /// Sends an empty name with id 0 through the attach call, clears the attached flag so
    /// VarCallback stops mirroring frames, and unlocks only the current character.
    /// </summary>
    public void Detach()
    {
      hkMessagePump.Send(this, "SetUsingPlaybackModeNetwork", false, null, null);

      Havok.Methods.AttachToBehaviorName("", 0);
      m_isAttached = false;
      LanroRen.Viewport.hkViewportCharacter vc = LanroRen.Viewport.hkViewportContainer.CurrentViewportCharacter;
      if (vc != null)
      {
        vc.LockPoseCompute(false);
      }
      hkDataStore.SimulationOutput.AddMessage("Remote simulation stopped.");

    }
    /// <summary>
    /// Adds the push-pin button from the config store once the form has loaded.
    /// </summary>
    private void ConnectDialog_Load(object sender, EventArgs e)
    {
      hkDataStore.Config.AddPushPinButton(this);
    }
  }
}
