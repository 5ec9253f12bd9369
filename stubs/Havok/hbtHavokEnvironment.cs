// Stand-in for the native Havok library: the environment created by InitializeNetwork.
namespace Havok
{
  /// <summary>
  /// The network environment; its port is the one a game connects in to.
  /// </summary>
  public class hbtHavokEnvironment
  {
    internal static hbtHavokEnvironment s_instance;
    private int m_port;

    internal hbtHavokEnvironment(int port)
    {
      m_port = port;
    }

    public static hbtHavokEnvironment getInstance()
    {
      return s_instance;
    }

    public int getPort()
    {
      return m_port;
    }
  }
}
