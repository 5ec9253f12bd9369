// Stand-in for the native Havok library: a four-float vector.
namespace Havok
{
  /// <summary>
  /// Four floats, as the game streams a VECTOR4 variable or half of a bone transform.
  /// </summary>
  public class hkVector4
  {
    public float x, y, z, w;

    public hkVector4(float x, float y, float z, float w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }
  }
}
