// Stand-in for Unity's player loop (stand-in only: Engine), Time, Input, Application and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<(Object target, double at)> doomed = new List<(Object, double)>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		internal static event Action<float> Ticking;
		internal static bool dirty;

		public static void Frame(float deltaTime = 1f / 60)
		{
			Time.Advance(deltaTime);
			Input.BeginFrame();
			foreach (var b in Live()) if (!b.started && b.live)
				{
					b.started = true;
					Send(b, "Start");
				}
			foreach (var b in Live()) if (b.started && b.live) Send(b, "Update");
			foreach (var c in coroutines.ToArray()) c.Step();
			coroutines.RemoveAll(c => c.done);
			Ticking?.Invoke(deltaTime);
			foreach (var b in Live()) if (b.started && b.live) Send(b, "LateUpdate");
			foreach (var d in doomed.Where(d => d.at <= Time.timeAsDouble).ToArray())
			{
				doomed.Remove(d);
				if (d.target) d.target.Teardown();
			}
			if (dirty)
			{
				behaviours.RemoveAll(b => b.destroyed);
				Object.all.RemoveAll(o => o.destroyed);
				dirty = false;
			}
			Input.EndFrame();
		}

		public static void Run(float seconds)
		{
			for (double end = Time.timeAsDouble + seconds - 1e-6; Time.timeAsDouble < end;) Frame();
		}

		public static void Quit()
		{
			foreach (var b in Live()) if (b.gameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
		}

		static MonoBehaviour[] Live() => behaviours.Where(b => !b.destroyed && !(b.gameObject is null)).ToArray();

		internal static void DestroyLater(Object target, float delay) => doomed.Add((target, Time.timeAsDouble + delay));

		// Calls a Unity message (private or public, declared anywhere up the type chain) and logs what it throws, as Unity does.
		internal static void Send(Object target, string message)
		{
			var type = target.GetType();
			if (!messages.TryGetValue((type, message), out var method))
			{
				for (var t = type; t != null && method == null; t = t.BaseType)
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				messages[(type, message)] = method;
			}
			if (method == null) return;
			try
			{
				var result = method.Invoke(target, null);
				if (result is IEnumerator routine && target is MonoBehaviour b) b.StartCoroutine(routine);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
		}

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			var c = new Coroutine(owner, routine);
			coroutines.Add(c);
			c.Step();
			return c;
		}
		internal static void StopCoroutines(MonoBehaviour owner)
		{
			foreach (var c in coroutines) if (ReferenceEquals(c.owner, owner)) c.Stop();
		}
	}

	public partial class YieldInstruction { }
	public partial class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) => this.seconds = seconds;
	}
	public partial class WaitForSecondsRealtime
	{
		internal readonly float seconds;
		public WaitForSecondsRealtime(float time) => seconds = time;
	}
	public partial class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }
	}

	public sealed partial class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;
		Func<bool> ready;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
		}
		internal void Stop() => done = true;

		// Resumes the innermost routine once what it waits on is over, never in the frame it yielded.
		internal void Step()
		{
			if (done) return;
			if (!owner || !owner.gameObject.activeInHierarchy)
			{
				done = true;
				return;
			}
			if (ready != null && !ready()) return;
			ready = null;
			while (stack.Count > 0 && !done)
			{
				var top = stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					done = true;
					return;
				}
				if (!more)
				{
					stack.Pop();
					continue;
				}
				int yielded = Time.frameCount;
				switch (top.Current)
				{
					case WaitForSeconds w:
						double until = Time.timeAsDouble + w.seconds;
						ready = () => Time.frameCount > yielded && Time.timeAsDouble >= until - 1e-6;
						return;
					case WaitForSecondsRealtime w:
						double real = Time.realtimeAsDouble + w.seconds;
						ready = () => Time.frameCount > yielded && Time.realtimeAsDouble >= real - 1e-6;
						return;
					case Coroutine other:
						ready = () => Time.frameCount > yielded && other.done;
						return;
					case AsyncOperation op:
						ready = () => Time.frameCount > yielded && op.isDone;
						return;
					case IEnumerator nested:
						stack.Push(nested);
						continue;
					default:
						ready = () => Time.frameCount > yielded;
						return;
				}
			}
			done = true;
		}
	}

	public static partial class Time
	{
		internal static double timeAsDouble, realtimeAsDouble;
		public static float time => (float)timeAsDouble;
		public static float deltaTime { get; private set; }
		/// <summary>
		/// There is no Time.timeScale in this stub, so unscaled time always equals scaled time; in
		/// Unity they part whenever timeScale is not 1.
		/// </summary>
		public static float unscaledTime => (float)timeAsDouble;
		public static float unscaledDeltaTime { get; private set; }
		/// <summary>
		/// Real time here advances only by each frame's delta, not by the wall clock as in Unity,
		/// so it grows in step with Time.time.
		/// </summary>
		public static float realtimeSinceStartup => (float)realtimeAsDouble;
		public static int frameCount { get; private set; }
		internal static void Advance(float dt)
		{
			frameCount++;
			deltaTime = unscaledDeltaTime = dt;
			timeAsDouble += dt;
			realtimeAsDouble += dt;
		}
	}

	public enum KeyCode { None, F8 = 289, F9 = 290 }

	public static partial class Input
	{
		static HashSet<KeyCode> queued = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
		public static void Press(KeyCode key) => queued.Add(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		internal static void BeginFrame()
		{
			(down, queued) = (queued, down);
			queued.Clear();
		}
		internal static void EndFrame() => down.Clear();
	}

	public static partial class Application
	{
		/// <summary>
		/// Always true in this stub, whereas Unity gives false outside play mode, for example in
		/// the editor.
		/// </summary>
		public static bool isPlaying => true;
	}
}
