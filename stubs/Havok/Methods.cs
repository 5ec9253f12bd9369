// Stand-in for the native Havok library: its network calls, a small working replacement over
// TCP that exchanges the lines of shared/FORMATS.md with the stand-in game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Havok
{
  /// <summary>
  /// One connection to a game at a time, made out to it or accepted from it.
  /// </summary>
  public static class Methods
  {
    public delegate void VariableUpdateCallback(List<int> wordIdx, List<int> wordStack, List<int> quadIdx, List<hkVector4> quadStack, List<string> activeNodes, List<int> activeStateIds, List<int> activeTransitionInfo, List<hkTransform> transforms);
    public delegate void FindBehaviorCallback(List<string> names, List<int> ids);

    private static VariableUpdateCallback s_variableUpdateCallback;
    private static FindBehaviorCallback s_findBehaviorCallback;
    private static TcpListener s_listener;
    private static Socket s_socket;
    private static bool s_socketClosed;
    private static bool s_suppressNewClient;
    private static IntPtr s_window;
    private static StringBuilder s_received = new StringBuilder();
    private static AutoResetEvent s_readDone = new AutoResetEvent(false);

    public static void SetVariableUpdateCallback(VariableUpdateCallback callback)
    {
      s_variableUpdateCallback = callback;
    }

    public static void SetFindBehaviorCallback(FindBehaviorCallback callback)
    {
      s_findBehaviorCallback = callback;
    }

    public static void InitializeNetwork()
    {
      if (s_listener == null)
      {
        s_listener = new TcpListener(IPAddress.Loopback, 0);
        s_listener.Start();
        hbtHavokEnvironment.s_instance = new hbtHavokEnvironment(((IPEndPoint)s_listener.LocalEndpoint).Port);
      }
    }

    public static void ConnectNetwork(IntPtr window, string host, int port)
    {
      s_window = window;
      try
      {
        Use(new TcpClient(host, port).Client);
      }
      catch (SocketException)
      {
        // Refused or unknown host: stays unconnected.
      }
    }

    public static void DisconnectNetwork()
    {
      if (s_socket != null)
      {
        s_socket.Close();
        s_socket = null;
      }
    }

    public static void SupressPollForNewClient(bool suppress)
    {
      s_suppressNewClient = suppress;
    }

    public static void RequestBehaviorList()
    {
      Send("list");
    }

    /// <summary>
    /// Asks the game to stream the behavior's samples; an empty name detaches.
    /// </summary>
    public static void AttachToBehaviorName(string name, int id)
    {
      Send(name == "" ? "attach" : "attach " + name + " " + id);
    }

    public static int getVariableIndex(hkbBehaviorGraph graph, string name)
    {
      return graph == null ? -1 : graph.m_variableNames.IndexOf(name);
    }

    /// <summary>
    /// Accepts a waiting game, reads what has arrived and hands each complete line to its callback.
    /// </summary>
    public static void ProcessNetworkStep()
    {
      if (s_socket == null && !s_suppressNewClient && s_listener != null && s_listener.Pending())
      {
        Use(s_listener.AcceptSocket());
      }
      NetworkMsgCallback(IntPtr.Zero);
      string text = s_received.ToString();
      int complete = text.LastIndexOf('\n') + 1;
      s_received.Remove(0, complete);
      foreach (string line in text.Substring(0, complete).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        Dispatch(line.Trim().Split(' '));
      }
      if (s_socketClosed)
      {
        DisconnectNetwork();
      }
    }

    /// <summary>
    /// Reads what has arrived without blocking; the game closing its end marks the socket closed.
    /// </summary>
    public static void NetworkMsgCallback(IntPtr lParam)
    {
      try
      {
        if (s_socket != null && s_socket.Poll(0, SelectMode.SelectRead))
        {
          byte[] buffer = new byte[s_socket.Available];
          s_socketClosed = buffer.Length == 0;
          s_socket.Receive(buffer);
          s_received.Append(Encoding.ASCII.GetString(buffer));
        }
      }
      catch (SocketException)
      {
        s_socketClosed = true;
      }
      s_readDone.Set();
    }

    private static void Use(Socket socket)
    {
      s_socket = socket;
      s_socketClosed = false;
      s_received.Length = 0;
      Thread waiter = new Thread(() => WaitForData(socket));
      waiter.IsBackground = true;
      waiter.Start();
    }

    /// <summary>
    /// Mono posts no WM_SOCKET: each arrival instead runs NetworkMsgCallback on the window's
    /// thread, which wakes its message loop.
    /// </summary>
    private static void WaitForData(Socket socket)
    {
      try
      {
        while (socket == s_socket && !s_socketClosed && socket.Poll(-1, SelectMode.SelectRead))
        {
          Control window = Control.FromHandle(s_window);
          if (window == null)
          {
            return;
          }
          window.BeginInvoke(new Action<IntPtr>(NetworkMsgCallback), IntPtr.Zero);
          s_readDone.WaitOne(100);
        }
      }
      catch (InvalidOperationException)
      {
        // DisconnectNetwork closed the socket (ObjectDisposedException), or the window is gone.
      }
    }

    private static void Send(string line)
    {
      try
      {
        if (s_socket != null)
        {
          s_socket.Send(Encoding.ASCII.GetBytes(line + "\n"));
        }
      }
      catch (SocketException)
      {
        s_socketClosed = true;
      }
    }

    private static void Dispatch(string[] parts)
    {
      if (parts[0] == "behaviors" && s_findBehaviorCallback != null)
      {
        List<string> names = new List<string>();
        List<int> ids = new List<int>();
        for (int i = 1; i + 1 < parts.Length; i += 2)
        {
          names.Add(parts[i]);
          ids.Add(Word(parts[i + 1]));
        }
        s_findBehaviorCallback(names, ids);
      }
      else if (parts[0] == "sample" && s_variableUpdateCallback != null && parts.Length == 8)
      {
        List<int> wordIdx = new List<int>(), wordStack = new List<int>(), quadIdx = new List<int>();
        List<int> activeStateIds = new List<int>(), activeTransitionInfo = new List<int>();
        List<hkVector4> quadStack = new List<hkVector4>();
        List<string> activeNodes = new List<string>();
        List<hkTransform> transforms = new List<hkTransform>();
        foreach (string[] item in Items(parts[2]))
        {
          wordIdx.Add(Word(item[0]));
          wordStack.Add(Word(item[1]));
        }
        foreach (string[] item in Items(parts[3]))
        {
          quadIdx.Add(Word(item[0]));
          quadStack.Add(Vector(item, 1));
        }
        foreach (string[] item in Items(parts[4]))
        {
          activeNodes.AddRange(item);
        }
        foreach (string[] item in Items(parts[5]))
        {
          activeStateIds.Add(Word(item[0]));
        }
        foreach (string[] item in Items(parts[6]))
        {
          activeTransitionInfo.AddRange(Array.ConvertAll(item, Word));
        }
        foreach (string[] item in Items(parts[7]))
        {
          transforms.Add(new hkTransform { m_translation = Vector(item, 0), m_rotation = Vector(item, 3) });
        }
        s_variableUpdateCallback(wordIdx, wordStack, quadIdx, quadStack, activeNodes, activeStateIds, activeTransitionInfo, transforms);
      }
    }

    /// <summary>
    /// The items of a field "key=a:b/c,d:e/f", each split into its parts.
    /// </summary>
    private static List<string[]> Items(string field)
    {
      List<string[]> items = new List<string[]>();
      foreach (string item in field.Substring(field.IndexOf('=') + 1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
      {
        items.Add(item.Split(':', '/'));
      }
      return items;
    }

    /// <summary>
    /// A raw 32-bit word, written signed or unsigned.
    /// </summary>
    private static int Word(string text)
    {
      return unchecked((int)long.Parse(text, CultureInfo.InvariantCulture));
    }

    private static hkVector4 Vector(string[] item, int first)
    {
      return new hkVector4(Float(item[first]), Float(item[first + 1]), Float(item[first + 2]), Float(item[first + 3]));
    }

    private static float Float(string text)
    {
      return float.Parse(text, CultureInfo.InvariantCulture);
    }
  }
}
