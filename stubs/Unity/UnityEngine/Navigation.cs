// Stand-in for Unity's navigation (UnityEngine.AI and Unity.AI.Navigation): nothing is baked; a built NavMeshSurface
// keeps the world bounds of the geometry under it, and queries answer from the top faces of those boxes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
	public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
	public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

	public partial struct NavMeshHit
	{
		public Vector3 position;
		public bool hit;
	}

	public partial struct NavMeshBuildSettings
	{
		public int agentTypeID;
	}

	public partial class NavMeshPath
	{
		public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
	}

	public static partial class NavMesh
	{
		public const int AllAreas = -1;
		// Reach of a path query's end points onto the mesh: about one agent height.
		const float pathReach = 2;
		internal static readonly List<Bounds[]> data = new List<Bounds[]>();

		public static int GetSettingsCount() => 1;
		public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = 0 };
		public static void RemoveAllNavMeshData() => data.Clear();

		// Nearest point on the top face of any built box, within maxDistance of the source.
		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = new NavMeshHit { position = Vector3.one * float.PositiveInfinity };
			float best = maxDistance;
			foreach (var box in data.SelectMany(d => d))
			{
				var p = new Vector3(Mathf.Clamp(sourcePosition.x, box.min.x, box.max.x), box.max.y, Mathf.Clamp(sourcePosition.z, box.min.z, box.max.z));
				float d = Vector3.Distance(p, sourcePosition);
				if (d > best) continue;
				best = d;
				hit = new NavMeshHit { position = p, hit = true };
			}
			return hit.hit;
		}

		public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
		{
			bool found = SamplePosition(sourcePosition, out _, pathReach, areaMask) && SamplePosition(targetPosition, out _, pathReach, areaMask);
			path.status = found ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
			return found;
		}
	}
}

namespace Unity.AI.Navigation
{
	public enum CollectObjects { All, Volume, Children }

	public partial class NavMeshSurface : MonoBehaviour
	{
		Bounds[] built;
		public int agentTypeID;
		public CollectObjects collectObjects;
		public NavMeshCollectGeometry useGeometry;
		public LayerMask layerMask = -1;
		public bool overrideVoxelSize;
		public float voxelSize = .1666667f;

		// Records the world bounds of the active colliders (or renderers) it collects on its layers.
		public void BuildNavMesh()
		{
			RemoveData();
			var found = collectObjects == CollectObjects.Children ? GetComponentsInChildren<Component>(false) : FindObjectsOfType<Component>();
			built = found.Where(c => (layerMask.value & 1 << c.gameObject.layer) != 0).Select(c =>
					useGeometry == NavMeshCollectGeometry.PhysicsColliders ? c is Collider k && k.enabled && !k.isTrigger ? k.bounds : (Bounds?)null
					: c is Renderer r && r.enabled ? r.bounds : (Bounds?)null)
				.Where(b => b.HasValue).Select(b => b.Value).ToArray();
			if (isActiveAndEnabled) NavMesh.data.Add(built);
		}
		public void RemoveData() => NavMesh.data.Remove(built);
		void OnEnable()
		{
			if (built != null && !NavMesh.data.Contains(built)) NavMesh.data.Add(built);
		}
		void OnDisable() => RemoveData();
	}

	public partial class NavMeshModifierVolume : MonoBehaviour
	{
		public Vector3 size = new Vector3(4, 3, 4);
		public Vector3 center = new Vector3(0, 1, 0);
		public int area;
	}
}
