// Stand-in for Unity physics: colliders with their shapes and world bounds, CharacterController, Rigidbody state,
// and queries against a world where no simulation runs (raycasts hit nothing).
using System;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
	[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

	public partial class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
		// World-space AABB of the shape; empty (zero) while disabled or inactive, as in Unity.
		public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds() : default;
		internal virtual Bounds WorldBounds() => Box(Vector3.zero, Vector3.zero);
		internal Bounds Box(Vector3 center, Vector3 size)
		{
			var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
			for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * .5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1))));
			return b;
		}
		// A sphere (or a capsule's end spheres) scaled by the largest axis of the lossy scale, as PhysX does.
		internal Bounds Spheres(Vector3 a, Vector3 b, float radius)
		{
			var s = transform.lossyScale;
			var box = new Bounds(transform.TransformPoint(a), Vector3.zero);
			box.Encapsulate(transform.TransformPoint(b));
			box.extents += Vector3.one * radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
			return box;
		}
	}

	public partial class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;
		internal override Bounds WorldBounds() => Box(center, size);
	}

	public partial class SphereCollider : Collider
	{
		public Vector3 center;
		public float radius = .5f;
		internal override Bounds WorldBounds() => Spheres(center, center, radius);
	}

	public partial class CapsuleCollider : Collider
	{
		public Vector3 center;
		public float radius = .5f;
		public float height = 2;
		public int direction = 1;
		internal override Bounds WorldBounds()
		{
			float half = Math.Max(0, height / 2 - radius);
			var axis = new Vector3(direction == 0 ? half : 0, direction == 1 ? half : 0, direction == 2 ? half : 0);
			return Spheres(center - axis, center + axis, radius);
		}
	}

	public partial class MeshCollider : Collider
	{
		public Mesh sharedMesh;
		internal override Bounds WorldBounds() => sharedMesh ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : Box(Vector3.zero, Vector3.zero);
	}

	public partial class CharacterController : Collider
	{
		// Nothing in the world collides, so the whole motion is applied.
		public CollisionFlags Move(Vector3 motion)
		{
			if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
			transform.position += motion;
			return CollisionFlags.None;
		}
	}

	public partial class Rigidbody : Component
	{
		public bool isKinematic;
		public bool useGravity = true;
	}

	public partial struct RaycastHit
	{
		public Vector3 point;
		public Vector3 normal;
		public Collider collider;
	}

	public static partial class Physics
	{
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
		public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
	}
}
