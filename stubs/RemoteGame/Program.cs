// Stand-in game: a plain replacement for a game that runs the tool's behaviors. It serves the
// behaviors of a session file and replays its samples (shared/FORMATS.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RemoteGame
{
  /// <summary>
  /// mono RemoteGame.exe SESSION [PORT | HOST:PORT]
  /// </summary>
  public static class Program
  {
    private const int SamplesPerSecond = 30;

    private static string s_behaviors = "behaviors";
    private static Dictionary<string, List<string>> s_samples = new Dictionary<string, List<string>>();

    public static void Main(string[] args)
    {
      foreach (string line in File.ReadAllLines(args[0]))
      {
        string[] parts = line.Trim().Split(' ');
        if (parts[0] == "behavior")
        {
          s_behaviors += " " + parts[1] + " " + parts[2];
        }
        else if (parts[0] == "sample")
        {
          if (!s_samples.ContainsKey(parts[1]))
          {
            s_samples[parts[1]] = new List<string>();
          }
          s_samples[parts[1]].Add(line.Trim());
        }
      }

      string target = args.Length > 1 ? args[1] : "25001";
      if (target.Contains(":"))
      {
        string[] hostPort = target.Split(':');
        Serve(new TcpClient(hostPort[0], int.Parse(hostPort[1])));
        return;
      }
      TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(target));
      listener.Start();
      Console.WriteLine("Game listening on port " + target);
      while (true)
      {
        Serve(listener.AcceptTcpClient());
      }
    }

    /// <summary>
    /// Answers one tool's lines and streams the attached behavior's samples until it disconnects.
    /// </summary>
    private static void Serve(TcpClient tool)
    {
      StreamReader reader = new StreamReader(tool.GetStream());
      StreamWriter writer = new StreamWriter(tool.GetStream());
      writer.AutoFlush = true;
      List<string> attached = null;
      int next = 0;
      bool closed = false;

      Thread listen = new Thread(() =>
      {
        string line;
        while ((line = ReadLine(reader)) != null)
        {
          lock (writer)
          {
            string[] parts = line.Split(' ');
            if (parts[0] == "list")
            {
              writer.WriteLine(s_behaviors);
            }
            else if (parts[0] == "attach")
            {
              attached = null;
              if (parts.Length > 1)
              {
                s_samples.TryGetValue(parts[1], out attached);
              }
              next = 0;
            }
          }
        }
        closed = true;
      });
      listen.IsBackground = true;

      try
      {
        writer.WriteLine(s_behaviors);
        listen.Start();
        while (!closed)
        {
          lock (writer)
          {
            if (attached != null && next < attached.Count)
            {
              writer.WriteLine(attached[next++]);
            }
          }
          Thread.Sleep(1000 / SamplesPerSecond);
        }
      }
      catch (IOException)
      {
        // The tool went away while a line was being sent.
      }
      tool.Close();
    }

    private static string ReadLine(StreamReader reader)
    {
      try
      {
        return reader.ReadLine();
      }
      catch (Exception e) when (e is IOException || e is ObjectDisposedException)
      {
        return null;
      }
    }
  }
}
