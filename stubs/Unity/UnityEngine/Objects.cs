// Stand-in for UnityEngine's object and frame model: Object, GameObject, Component, Transform, MonoBehaviour,
// coroutines, Time, Input, Application, Debug, scenes, physics, navigation, camera, audio and web requests.
namespace UnityEngine
{
	public partial class Object { }
	public partial class GameObject : Object { }
	public partial class Component : Object { }
	public partial class Transform : Component { }
	public partial class Behaviour : Component { }
	public partial class MonoBehaviour : Behaviour { }
	public partial class ScriptableObject : Object { }
	public partial class Coroutine { }
	public partial class YieldInstruction { }
	public partial class WaitForSeconds : YieldInstruction { }
	public partial class WaitForSecondsRealtime { }
	public enum HideFlags { None = 0, HideAndDontSave = 61 }
	public static partial class Time { }
	public static partial class Input { }
	public enum KeyCode { None, F8 = 289, F9 = 290 }
	public static partial class Application { }
	public static partial class Debug { }
	public partial struct LayerMask { }
	public partial class Camera : Behaviour { }
	public partial class Animator : Behaviour { }
	public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
	public partial class Collider : Component { }
	public partial class BoxCollider : Collider { }
	public partial class SphereCollider : Collider { }
	public partial class CapsuleCollider : Collider { }
	public partial class MeshCollider : Collider { }
	public partial class CharacterController : Collider { }
	public partial class Rigidbody : Component { }
	public static partial class Physics { }
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
	public partial class AudioClip : Object { }
	public partial class AudioSource : Behaviour { }
	public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }
	public enum AudioRolloffMode { Logarithmic, Linear, Custom }
	public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
}
namespace UnityEngine.SceneManagement
{
	public partial struct Scene { }
	public static partial class SceneManager { }
	public enum LoadSceneMode { Single, Additive }
}
namespace UnityEngine.AI
{
	public static partial class NavMesh { }
	public partial class NavMeshPath { }
	public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
}
namespace UnityEngine.Networking
{
	public partial class UnityWebRequest : System.IDisposable { public void Dispose() { } }
	public static partial class UnityWebRequestMultimedia { }
	public partial class DownloadHandlerAudioClip { }
}
namespace Unity.AI.Navigation
{
	public partial class NavMeshSurface : UnityEngine.MonoBehaviour { }
	public partial class NavMeshModifierVolume : UnityEngine.MonoBehaviour { }
	public enum CollectObjects { All, Volume, Children }
}
