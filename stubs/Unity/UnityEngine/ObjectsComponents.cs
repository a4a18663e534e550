// Stand-in for UnityEngine's Camera (projection only, nothing is drawn) and Animator (state only, nothing is animated).
using System;
using System.Linq;

namespace UnityEngine
{
	public partial class Camera : Behaviour
	{
		const float aspect = 16f / 9f;
		public float fieldOfView = 60;
		public bool useOcclusionCulling = true;
		public static Camera[] allCameras => Object.all.OfType<Camera>().Where(c => c && c.isActiveAndEnabled).ToArray();

		// Viewport x/y in 0..1 across the view (vertical field of view, 16:9), z the depth in world units.
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float tan = (float)Math.Tan(fieldOfView * Math.PI / 360);
			return new Vector3(.5f + v.x / (v.z * tan * aspect) * .5f, .5f + v.y / (v.z * tan) * .5f, v.z);
		}
	}

	public partial class RuntimeAnimatorController : Object { }

	public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

	public partial class Animator : Behaviour
	{
		public RuntimeAnimatorController runtimeAnimatorController;
		public AnimatorCullingMode cullingMode;
		public void Rebind() { }
	}
}
