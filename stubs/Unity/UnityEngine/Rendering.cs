// Stand-in for Unity's render pipeline types (Rendering core and HDRP): volumes, their components and parameters, HD light data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
	public enum IndexFormat { UInt16, UInt32 }
	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

	public partial class Volume : Behaviour
	{
		public bool isGlobal { get; set; } = true;
		public float priority { get; set; }
		public float weight { get; set; } = 1f;
		public float blendDistance { get; set; }
		public VolumeProfile sharedProfile { get; set; }
	}

	public partial class VolumeProfile : ScriptableObject
	{
		public List<VolumeComponent> components = new List<VolumeComponent>();
		public T Add<T>(bool overrides = false) where T : VolumeComponent
		{
			if (components.Any(c => c is T))
				throw new InvalidOperationException("Component already exists in the volume");
			T component = CreateInstance<T>();
			foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
				if (f.GetValue(component) is VolumeParameter p)
					p.overrideState = overrides;
			components.Add(component);
			return component;
		}
		public bool TryGet<T>(out T component) where T : VolumeComponent
		{
			// OfType also matches subclasses of T here, whereas the Rendering core TryGet only
			// takes a component whose type is exactly T.
			component = components.OfType<T>().FirstOrDefault();
			return component != null;
		}
	}

	public partial class VolumeComponent : ScriptableObject
	{
		public bool active = true;
	}

	public abstract class VolumeParameter
	{
		public bool overrideState;
	}

	public class VolumeParameter<T> : VolumeParameter
	{
		public T value;
		public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
		public void Override(T x)
		{
			overrideState = true;
			value = x;
		}
	}
}

namespace UnityEngine.Rendering.HighDefinition
{
	public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
	public enum ExposureMode { Fixed, Automatic, CurveMapping, UsePhysicalCamera, AutomaticHistogram }
	public enum SkyAmbientMode { Static, Dynamic }

	public partial class HDAdditionalLightData : Behaviour
	{
		public float intensity { get; private set; }
		/// <summary>
		/// The unit argument is ignored in this stub and the number is kept as given, whereas HDRP
		/// takes the value in that unit.
		/// </summary>
		public void SetIntensity(float intensity, LightUnit unit)
		{
			this.intensity = intensity;
		}
	}

	public partial class Fog : VolumeComponent
	{
		public VolumeParameter<bool> enabled = new VolumeParameter<bool>(false);
		public VolumeParameter<bool> enableVolumetricFog = new VolumeParameter<bool>(false);
		public VolumeParameter<float> meanFreePath = new VolumeParameter<float>(400f);
		public VolumeParameter<Color> albedo = new VolumeParameter<Color>(Color.white);
		public VolumeParameter<float> baseHeight = new VolumeParameter<float>(0f);
		public VolumeParameter<float> maximumHeight = new VolumeParameter<float>(50f);
	}

	public partial class Exposure : VolumeComponent
	{
		public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>(ExposureMode.Fixed);
		public VolumeParameter<float> fixedExposure = new VolumeParameter<float>(0f);
	}

	public partial class VisualEnvironment : VolumeComponent
	{
		public VolumeParameter<int> skyType = new VolumeParameter<int>(0);
		public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>(SkyAmbientMode.Dynamic);
	}

	public partial class ColorAdjustments : VolumeComponent
	{
		public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
		public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
	}

	public partial class LocalVolumetricFog : Behaviour { }
}
