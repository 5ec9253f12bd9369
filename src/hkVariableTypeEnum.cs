namespace LanroRen
{
  /// <summary>
  /// The types of a behavior variable.
  /// </summary>
  public enum hkVariableTypeEnum
  {
    BOOL,
    INT8,
    UINT8,
    INT16,
    UINT16,
    INT32,
    UINT32,
    FLOAT,
    VECTOR4,
  }
}
