// Stand-in for UnityEngine.SceneManagement: scenes holding root GameObjects, the active scene, load/unload events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	public partial struct Scene
	{
		internal int handle { get; }
		internal Scene(int handle) => this.handle = handle;
		SceneManager.Data data => SceneManager.scenes.TryGetValue(handle, out var d) ? d : null;
		public string name => data?.name;
		public bool isLoaded => data != null && data.loaded;
		public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
		public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
		public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
		public override bool Equals(object other) => other is Scene s && s.handle == handle;
		public override int GetHashCode() => handle;
	}

	public static partial class SceneManager
	{
		internal sealed class Data
		{
			internal string name;
			internal bool loaded = true;
			internal readonly List<GameObject> roots = new List<GameObject>();
		}
		internal static readonly Dictionary<int, Data> scenes = new Dictionary<int, Data>();
		static int nextHandle;
		internal static int active = CreateScene("SampleScene").handle;
		internal static readonly int dontDestroyOnLoad = CreateScene("DontDestroyOnLoad").handle;

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;

		public static Scene CreateScene(string sceneName)
		{
			scenes[++nextHandle] = new Data { name = sceneName };
			return new Scene(nextHandle);
		}
		public static Scene GetActiveScene() => new Scene(active);
		public static bool SetActiveScene(Scene scene)
		{
			if (!scene.isLoaded || scene.handle == dontDestroyOnLoad) return false;
			active = scene.handle;
			return true;
		}
		public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.Value.loaded && s.Value.name == name).Key);
		public static void MoveGameObjectToScene(GameObject go, Scene scene)
		{
			if (go && go.transform.parent is null && scene.isLoaded) Move(go, scene.handle);
		}
		/// <summary>
		/// Unity raises sceneLoaded itself when a load finishes and has no public RaiseLoaded; this
		/// stub raises the event only when this method is called.
		/// </summary>
		public static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
		public static void UnloadScene(Scene scene)
		{
			int next = scenes.FirstOrDefault(s => s.Value.loaded && s.Key != dontDestroyOnLoad && s.Key != scene.handle).Key;
			if (!scene.isLoaded || next == 0)
			{
				Debug.LogError("Unloading the last loaded scene " + scene.name + " is not supported.");
				return;
			}
			foreach (var root in scene.GetRootGameObjects()) root.Teardown();
			scenes[scene.handle].loaded = false;
			if (active == scene.handle) active = next;
			sceneUnloaded?.Invoke(scene);
		}

		internal static bool Loaded(int handle) => scenes.TryGetValue(handle, out var d) && d.loaded;
		// Keeps a root GameObject in exactly one scene's root list (handle 0: none, while it has a parent).
		internal static void Move(GameObject go, int handle)
		{
			if (scenes.TryGetValue(go.sceneHandle, out var from)) from.roots.Remove(go);
			go.sceneHandle = handle;
			if (scenes.TryGetValue(handle, out var to)) to.roots.Add(go);
		}
	}
}
