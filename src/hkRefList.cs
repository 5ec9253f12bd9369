using System.Collections.Generic;

namespace LanroRen
{
  /// <summary>
  /// A list of references to the tool's objects.
  /// </summary>
  public class hkRefList<T> : List<T> where T : class
  {
    public int RefCount
    {
      get
      {
        return Count;
      }
    }

    public T Deref(int i)
    {
      return QuickDeref(i);
    }

    /// <summary>
    /// The i-th reference, or null past the end.
    /// </summary>
    public T QuickDeref(int i)
    {
      return i < Count ? this[i] : null;
    }
  }
}
