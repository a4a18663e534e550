// Stand-in for BepInEx: plugin attributes, BaseUnityPlugin, paths, configuration, logging and the chainloader.
namespace BepInEx
{
	public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
	[System.AttributeUsage(System.AttributeTargets.Class)]
	public partial class BepInPlugin : System.Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
	}
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
	public partial class BepInDependency : System.Attribute
	{
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }
		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
	}
	public static partial class Paths { }
	public partial class PluginInfo { }
}
namespace BepInEx.Configuration
{
	public partial class ConfigFile { }
	public partial class ConfigEntry<T> { }
	public partial class ConfigDescription { }
	public partial class AcceptableValueRange<T> { }
}
namespace BepInEx.Logging
{
	public partial class ManualLogSource { }
	public static partial class Logger { }
}
namespace BepInEx.Bootstrap
{
	public static partial class Chainloader { }
}
