// Stand-in for UnityEngine's math value types (Vector2/3/4, Quaternion, Matrix4x4, Mathf, Bounds, Color, Rect, Random).
namespace UnityEngine
{
	public partial struct Vector2 { }
	public partial struct Vector3 { }
	public partial struct Vector4 { }
	public partial struct Quaternion { }
	public partial struct Matrix4x4 { }
	public partial struct Bounds { }
	public partial struct Color { }
	public partial struct Rect { }
	public static partial class Mathf { }
	public static partial class Random { }
}
