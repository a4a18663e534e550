// Stand-in for Lethal Company's own types (the game's assembly): rounds, levels, items, entrances, HUD, players.
using Unity.Netcode;
using UnityEngine;

public partial class StartOfRound : NetworkBehaviour { }
public partial class RoundManager : NetworkBehaviour
{
	public void SpawnScrapInLevel() { }
	public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue) { }
}
public partial class HUDManager : NetworkBehaviour { }
public partial class GameNetworkManager : MonoBehaviour { }
public partial class Terminal : NetworkBehaviour { }
public partial class SelectableLevel : ScriptableObject { }
public partial class Item : ScriptableObject { }
public partial class ItemGroup : ScriptableObject { }
public partial class GrabbableObject : NetworkBehaviour
{
	public virtual void EnableItemMeshes(bool enable) { }
}
public partial class PhysicsProp : GrabbableObject { }
public partial class EntranceTeleport : NetworkBehaviour { }
public partial class InteractTrigger : NetworkBehaviour { }
public partial class InteractEvent : UnityEngine.Events.UnityEvent<GameNetcodeStuff.PlayerControllerB> { }
public partial class ScanNodeProperties : MonoBehaviour { }
public partial class RandomScrapSpawn : MonoBehaviour { }
public partial class IndoorMapHazard : MonoBehaviour { }
public partial class EnemyAI : NetworkBehaviour { }
public partial class MouthDogAI : EnemyAI { }
public partial class EnemyType : ScriptableObject { }
public interface IHittable { }
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }
public partial class SpawnableEnemyWithRarity { }
public partial class SpawnableItemWithRarity { }
public partial class SpawnableMapObject { }
public partial class SpawnableOutsideObjectWithRarity { }
public partial class RandomWeatherWithVariables { }
public partial class IntWithRarity { }

namespace GameNetcodeStuff
{
	public partial class PlayerControllerB : NetworkBehaviour { }
}
namespace DunGen
{
	public partial class RuntimeDungeon : MonoBehaviour { }
	public partial class DungeonGenerator { }
	public partial class Dungeon : MonoBehaviour { }
	public enum GenerationStatus { NotStarted, PreProcessing, TileInjection, MainPath, Branching, PostProcessing, Complete, Failed }
}
