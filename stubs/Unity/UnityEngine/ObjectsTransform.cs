// Stand-in for UnityEngine.Transform: the hierarchy and local/world pose with Unity's conventions.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public partial class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		Transform parentTransform;
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent => parentTransform;
		internal Transform root => parentTransform is null ? this : parentTransform.root;

		public Vector3 position
		{
			get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
			set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
			set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
		}
		// Diagonal of the inverse world rotation times the world rotation-and-scale, as Unity computes it.
		public Vector3 lossyScale
		{
			get
			{
				var back = Quaternion.Inverse(rotation);
				return new Vector3((back * TransformVector(Vector3.right)).x, (back * TransformVector(Vector3.up)).y, (back * TransformVector(Vector3.forward)).z);
			}
		}

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		public Vector3 TransformPoint(Vector3 point)
		{
			var p = localPosition + localRotation * Vector3.Scale(localScale, point);
			return parentTransform is null ? p : parentTransform.TransformPoint(p);
		}
		public Vector3 InverseTransformPoint(Vector3 point)
		{
			var p = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
			return Div(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
		}
		Vector3 TransformVector(Vector3 v)
		{
			var p = localRotation * Vector3.Scale(localScale, v);
			return parentTransform is null ? p : parentTransform.TransformVector(p);
		}
		public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

		
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (ReferenceEquals(parent, parentTransform)) return;
			for (var t = parent; !(t is null); t = t.parentTransform)
				if (ReferenceEquals(t, this)) return;
			var pos = position;
			var rot = rotation;
			var scale = lossyScale;
			bool was = gameObject.activeInHierarchy;
			int scene = gameObject.scene.handle;
			Detach();
			if (parent is null) SceneManager.Move(gameObject, scene);
			else Attach(parent);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				localScale = parent is null ? scale : Div(scale, parent.lossyScale);
			}
			gameObject.NotifyActive(was);
		}
		internal void Attach(Transform parent)
		{
			SceneManager.Move(gameObject, 0);
			parentTransform = parent;
			parent.children.Add(this);
		}
		internal void Detach()
		{
			if (parentTransform is null) SceneManager.Move(gameObject, 0);
			else parentTransform.children.Remove(this);
			parentTransform = null;
		}

		public Transform Find(string n)
		{
			var t = this;
			foreach (var part in n.Split('/'))
			{
				t = t.children.FirstOrDefault(c => c.name == part);
				if (t is null) return null;
			}
			return t;
		}
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
	}
}
