// Stand-in for the native Havok library: one bone's transform.
namespace Havok
{
  /// <summary>
  /// A bone's translation and rotation quaternion.
  /// </summary>
  public class hkTransform
  {
    public hkVector4 m_translation;
    public hkVector4 m_rotation;
  }
}
