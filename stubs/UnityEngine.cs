// Stand-in for the Unity engine (not rebuilt): only the types the server scripts use.
namespace UnityEngine
{
  public class MonoBehaviour
  {
  }

  public struct Vector3
  {
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
      this.x = x; this.y = y; this.z = z;
    }
  }

  public struct Quaternion
  {
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w)
    {
      this.x = x; this.y = y; this.z = z; this.w = w;
    }
  }
}
