namespace LanroRen
{
  /// <summary>
  /// A behavior variable; a VECTOR4 keeps its value in VecValue, every other type in Value.
  /// </summary>
  public class hkFloatVariable : hkIRefFileItem
  {
    public string Name { get; set; }
    public hkBehaviorGraph RootBehavior { get; set; }
    public hkVariableTypeEnum VariableType { get; set; }
    public double Value { get; set; }
    public float[] VecValue { get; } = new float[4];
  }
}
