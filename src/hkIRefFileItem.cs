namespace LanroRen
{
  /// <summary>
  /// An item of a behavior file.
  /// </summary>
  public interface hkIRefFileItem
  {
    string Name { get; }

    /// <summary>
    /// The behavior graph the item belongs to; a graph is its own.
    /// </summary>
    hkBehaviorGraph RootBehavior { get; }
  }
}
