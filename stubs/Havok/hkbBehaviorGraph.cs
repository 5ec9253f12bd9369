// Stand-in for the native Havok library: a behavior graph's variable names.
using System.Collections.Generic;

namespace Havok
{
  /// <summary>
  /// The native counterpart of a behavior graph; its variables' names in index order.
  /// </summary>
  public class hkbBehaviorGraph
  {
    public List<string> m_variableNames = new List<string>();
  }
}
