// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// ScriptableObject, Resources lookups, tags and layers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

	public partial class Object
	{
		internal static readonly List<Object> all = new List<Object>();
		static int nextId;
		internal int id = ++nextId;
		internal bool destroyed;
		string objectName = "";
		public HideFlags hideFlags;

		public Object()
		{
			all.Add(this);
		}

		public string name
		{
			get => this is Component c && c.gameObject is object ? c.gameObject.name : objectName;
			set
			{
				if (this is Component c && c.gameObject is object) c.gameObject.name = value;
				else objectName = value;
			}
		}

		public static bool operator ==(Object x, Object y)
		{
			if (x is null) return y is null || y.destroyed;
			if (y is null) return x.destroyed;
			return ReferenceEquals(x, y);
		}
		public static bool operator !=(Object x, Object y) => !(x == y);
		public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
		public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
		public override int GetHashCode() => id;
		public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

		public static void Destroy(Object obj)
		{
			if (obj) Engine.DestroyLater(obj, 0);
		}
		public static void DestroyImmediate(Object obj)
		{
			if (obj) obj.Teardown();
		}
		internal virtual void Teardown()
		{
			destroyed = Engine.dirty = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target as Component)?.gameObject;
			// A GameObject that has a parent is left where it is with no message in this stub,
			// while Unity logs a warning that DontDestroyOnLoad only works for root GameObjects.
			if (go && go.transform.parent is null) SceneManager.Move(go, SceneManager.dontDestroyOnLoad);
		}

		public static T[] FindObjectsOfType<T>() where T : Object => all.OfType<T>().Where(o => o && !Hidden(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
		static bool Hidden(Object o) => ((int)o.hideFlags & (int)HideFlags.DontSave) != 0 || o is Component c && ((int)c.gameObject.hideFlags & (int)HideFlags.DontSave) != 0;

		public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
		{
			return Clone(original, parent, t => t.SetPositionAndRotation(position, rotation));
		}

		static T Clone<T>(T original, Transform parent, Action<Transform> place) where T : Object
		{
			if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
			var source = original as GameObject ?? (original as Component)?.gameObject;
			var map = new Dictionary<object, object>();
			if (source is null)
			{
				var made = (Object)Activator.CreateInstance(original.GetType(), true);
				map[original] = made;
				CopyFields(original, made, map);
				made.name = original.name + "(Clone)";
				return (T)made;
			}
			var root = CloneTree(source, map);
			foreach (var pair in map.ToArray()) CopyFields((Object)pair.Key, (Object)pair.Value, map);
			root.name = source.name + "(Clone)";
			if (parent) root.transform.SetParent(parent, false);
			place?.Invoke(root.transform);
			root.NotifyActive(false);
			return (T)map[original];
		}

		static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
		{
			var go = new GameObject(source.name);
			go.active = source.active;
			go.layer = source.layer;
			go.tag = source.tag;
			map[source] = go;
			map[source.transform] = go.transform;
			foreach (var c in source.components)
			{
				if (c is Transform) continue;
				var made = (Component)Activator.CreateInstance(c.GetType(), true);
				made.gameObject = go;
				go.components.Add(made);
				map[c] = made;
			}
			foreach (var child in source.transform.children)
			{
				var copy = CloneTree(child.gameObject, map);
				copy.transform.Attach(go.transform);
			}
			return go;
		}

		// Unity copies an engine component's whole native state, and a script's serialized fields: public or
		// [SerializeField], of serializable types. References into the copied hierarchy point at the copies.
		static void CopyFields(Object from, Object to, Dictionary<object, object> map)
		{
			if (from is Transform ft)
			{
				var tt = (Transform)to;
				tt.localPosition = ft.localPosition;
				tt.localRotation = ft.localRotation;
				tt.localScale = ft.localScale;
				return;
			}
			if (from is Behaviour fb) ((Behaviour)to).enabledSelf = fb.enabledSelf;
			if (from is GameObject) return;
			if (!(from is Component)) to.objectName = from.objectName;
			for (var t = from.GetType(); t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (engine ? f.IsInitOnly : !Serialized(f)) continue;
					f.SetValue(to, CopyValue(f.GetValue(from), map, engine));
				}
			}
		}

		static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttributes(false).Any(a => a.GetType().Name == "SerializeField")) && Serializable(f.FieldType);
		static bool Serializable(Type t)
		{
			if (t.IsArray) return Serializable(t.GetElementType());
			if (typeof(Events.UnityEventBase).IsAssignableFrom(t)) return true;
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || (t.IsValueType || t.IsSerializable) && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType;
		}

		// Arrays, lists, structs and serializable classes are copied member by member, so references inside them are remapped too.
		static object CopyValue(object value, Dictionary<object, object> map, bool engine)
		{
			var type = value?.GetType();
			if (value is null || value is string || type.IsValueType && Plain(type)) return value;
			if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
			if (value is Events.UnityEventBase e) return e.CopyFor(map);
			if (value is Array array)
			{
				var copy = Array.CreateInstance(type.GetElementType(), array.Length);
				for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, engine), i);
				return copy;
			}
			if (value is IList list && type.IsGenericType)
			{
				var copy = (IList)Activator.CreateInstance(type);
				foreach (var item in list) copy.Add(CopyValue(item, map, engine));
				return copy;
			}
			if (engine && !type.IsValueType) return value;
			var made = type.IsValueType ? value : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(type, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
			for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (engine || Serialized(f)) f.SetValue(made, CopyValue(f.GetValue(value), map, engine));
			return made;
		}
		static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
		static bool Plain(Type t)
		{
			if (t.IsPrimitive || t.IsEnum) return true;
			if (!plain.TryGetValue(t, out var p)) plain[t] = p = t.IsValueType && t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
			return p;
		}
	}

	public static partial class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().Where(o => o).ToArray();
	}

	public partial class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		static ScriptableObject CreateInstance(Type type)
		{
			var made = (ScriptableObject)Activator.CreateInstance(type, true);
			Engine.Send(made, "Awake");
			Engine.Send(made, "OnEnable");
			return made;
		}
	}

	public partial class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool active = true;
		internal int sceneHandle;
		public int layer;
		/// <summary>
		/// Any string can be assigned as a tag here, and CompareTag only compares strings; in
		/// Unity, assigning a tag that is not defined in the project's tag list throws, and
		/// CompareTag with such a tag logs an error.
		/// </summary>
		public string tag = "Untagged";
		public Transform transform { get; }

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
			components.Add(transform);
			SceneManager.Move(this, SceneManager.active);
		}

		public bool activeSelf => active;
		public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
		public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
		public bool CompareTag(string tag) => this.tag == tag;

		public void SetActive(bool value)
		{
			if (active == value) return;
			bool was = activeInHierarchy;
			active = value;
			if (was != activeInHierarchy) NotifyActive(was);
		}

		// Runs Awake/OnEnable (or OnDisable) down the subtree whose active state follows this object.
		internal void NotifyActive(bool was)
		{
			bool now = activeInHierarchy;
			if (was == now) return;
			foreach (var c in components.ToArray())
			{
				if (c.destroyed || c.gameObject != this) continue;
				if (now) c.Wake();
				else
				{
					c.SetLive(false);
					if (c is MonoBehaviour m) Engine.StopCoroutines(m);
				}
			}
			foreach (var child in transform.children.ToArray())
				if (child.gameObject.active) child.gameObject.NotifyActive(was);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			if (activeInHierarchy) c.Wake();
			return c;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		internal T[] GetComponents<T>() => components.OfType<T>().ToArray();

		public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().FirstOrDefault();

		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().ToArray();
		IEnumerable<Component> Below(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			foreach (var c in components) yield return c;
			foreach (var child in transform.children.ToArray())
				foreach (var c in child.gameObject.Below(includeInactive)) yield return c;
		}

		/// <summary>
		/// A tag that is not defined only finds nothing here, giving null or an empty array, unlike
		/// Unity, which throws for a tag that is not defined.
		/// </summary>
		public static GameObject FindGameObjectWithTag(string tag) => Live().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
		public static GameObject[] FindGameObjectsWithTag(string tag) => Live().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
		static IEnumerable<GameObject> Live() => all.OfType<GameObject>().Where(g => !g.destroyed && SceneManager.Loaded(g.scene.handle));

		internal bool tearing;
		internal override void Teardown()
		{
			if (destroyed || tearing) return;
			tearing = true;
			if (activeInHierarchy)
			{
				active = false;
				NotifyActive(true);
			}
			foreach (var child in transform.children.ToArray()) child.gameObject.Teardown();
			foreach (var c in components.ToArray()) c.Teardown();
			if (transform.parent is null || !transform.parent.gameObject.tearing) transform.Detach();
			destroyed = Engine.dirty = true;
		}

		// Built-in primitive meshes are shared assets: every primitive of a type uses the same Mesh.
		static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			if (!primitives.TryGetValue(type, out var mesh) || !mesh) primitives[type] = mesh = Mesh.CreatePrimitiveMesh(type);
			var go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			go.AddComponent<MeshRenderer>();
			// Only a cube gets a BoxCollider here, and every other primitive gets a
			// CapsuleCollider; in Unity a sphere gets a SphereCollider, a plane or quad a
			// MeshCollider, and only the capsule and cylinder a CapsuleCollider.
			if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
			else go.AddComponent<CapsuleCollider>();
			return go;
		}
	}

	public partial class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public string tag { get => gameObject.tag; set => gameObject.tag = value; }
		public bool CompareTag(string tag) => gameObject.tag == tag;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();

		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

		public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

		internal bool awoken, live;
		internal virtual bool enabledState => true;
		// First activation (Awake) and the enable/disable edges; scripts get messages, engine components hooks.
		internal void Wake()
		{
			if (!awoken)
			{
				awoken = true;
				OnAwake();
			}
			if (!destroyed && gameObject.activeInHierarchy) SetLive(enabledState);
		}
		internal void SetLive(bool on)
		{
			if (live == on) return;
			live = on;
			OnLive(on);
		}
		internal virtual void OnAwake() { }
		internal virtual void OnLive(bool on) { }
		internal virtual void OnTeardown() { }
		internal override void Teardown()
		{
			if (destroyed || this is Transform && !gameObject.tearing) return;
			SetLive(false);
			if (awoken) OnTeardown();
			if (this is MonoBehaviour m) Engine.StopCoroutines(m);
			gameObject.components.Remove(this);
			destroyed = Engine.dirty = true;
		}
	}

	public partial class Behaviour : Component
	{
		internal bool enabledSelf = true;
		internal override bool enabledState => enabledSelf;
		public bool enabled
		{
			get => enabledSelf;
			set
			{
				enabledSelf = value;
				if (awoken && gameObject.activeInHierarchy) SetLive(value);
			}
		}
		public bool isActiveAndEnabled => enabledSelf && gameObject && gameObject.activeInHierarchy;
	}

	public partial class MonoBehaviour : Behaviour
	{
		internal bool started;
		public MonoBehaviour()
		{
			Engine.behaviours.Add(this);
		}
		internal override void OnAwake() => Engine.Send(this, "Awake");
		internal override void OnLive(bool on) => Engine.Send(this, on ? "OnEnable" : "OnDisable");
		internal override void OnTeardown() => Engine.Send(this, "OnDestroy");

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			return Engine.Start(this, routine);
		}
		public void StopCoroutine(Coroutine routine) => routine?.Stop();
	}

	public static partial class Debug
	{
		public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
		public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
		public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] " + exception);
	}

	public partial struct LayerMask
	{
		static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "Vehicle" };
		public int value;
		public static implicit operator int(LayerMask mask) => mask.value;
		public static implicit operator LayerMask(int value) => new LayerMask { value = value };
		public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
	}
}
