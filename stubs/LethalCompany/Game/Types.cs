// Stand-in for Lethal Company's own types (the game's assembly): levels, items, enemies, scan nodes and their data classes.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class Terminal : NetworkBehaviour { }

public partial class SelectableLevel : ScriptableObject
{
	public string PlanetName;
	public string sceneName;
	public string LevelDescription;
	public string riskLevel;
	public GameObject planetPrefab;
	public float factorySizeMultiplier = 1f;
	public int minScrap;
	public int maxScrap;
	public int minTotalScrapValue;
	public int maxTotalScrapValue;
	public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
	public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
	public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
	public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
	public int maxEnemyPowerCount;
	public int maxOutsideEnemyPowerCount;
	public int maxDaytimeEnemyPowerCount;
	public AnimationCurve enemySpawnChanceThroughoutDay;
	public AnimationCurve daytimeEnemySpawnChanceThroughDay;
	public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
	public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
	public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
	public bool canSpawnMold = true;
	public int moldSpreadIterations;
	public int moldStartPosition;
	public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
	public bool overrideWeather;
	public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
	public LevelWeatherType currentWeather = LevelWeatherType.None;
	public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public partial class Item : ScriptableObject
{
	public int itemId;
	public string itemName;
	public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
	public bool twoHanded;
	public bool twoHandedAnimation;
	public bool canBeInspected;
	public bool isConductiveMetal;
	public bool isDefensiveWeapon;
	public float weight = 1f;
	public bool itemIsTrigger;
	public bool itemSpawnsOnGround = true;
	public bool isScrap;
	public int minValue;
	public int maxValue;
	public GameObject spawnPrefab;
	public bool requiresBattery;
	public bool automaticallySetUsingPower = true;
	public Sprite itemIcon;
	public string[] toolTips = new string[0];
	public float verticalOffset;
	public int floorYOffset;
	public bool allowDroppingAheadOfPlayer;
	public Vector3 restingRotation;
	public Vector3 rotationOffset;
	public Vector3 positionOffset;
	public Mesh[] meshVariants = new Mesh[0];
	public Material[] materialVariants = new Material[0];
	public bool holdButtonUse;
	public bool saveItemVariable;
	public bool syncGrabFunction = true;
	public bool syncDiscardFunction = true;
	public bool syncUseFunction = true;
	public bool syncInteractLRFunction = true;
}

public partial class ItemGroup : ScriptableObject { }

public partial class PhysicsProp : GrabbableObject { }

[System.Serializable]
public class Battery
{
	public bool empty;

	/// <summary>
	/// newCharge is ignored and no charge is kept, unlike the game's Battery, which stores it as
	/// its charge.
	/// </summary>
	public Battery(bool isEmpty, float newCharge)
	{
		empty = isEmpty;
	}
}

public partial class ScanNodeProperties : MonoBehaviour
{
	public int maxRange;
	public int minRange;
	public bool requiresLineOfSight = true;
	public string headerText;
	public string subText;
	public int scrapValue;
	public int creatureScanID = -1;
	public int nodeType;
}

public partial class RandomScrapSpawn : MonoBehaviour
{
	public ItemGroup spawnableItems;
	public float itemSpawnRange;
}

public partial class IndoorMapHazard : MonoBehaviour { }

public partial class EnemyAI : NetworkBehaviour { }

public partial class MouthDogAI : EnemyAI { }

public partial class EnemyType : ScriptableObject
{
	public string enemyName;
	public GameObject enemyPrefab;
}

public interface IHittable
{
	bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

[System.Serializable]
public partial class SpawnableEnemyWithRarity
{
	public EnemyType enemyType;
	public int rarity;

	public SpawnableEnemyWithRarity(EnemyType newEnemyType, int newRarity)
	{
		enemyType = newEnemyType;
		rarity = newRarity;
	}
}

[System.Serializable]
public partial class SpawnableItemWithRarity
{
	public Item spawnableItem;
	public int rarity;
}

[System.Serializable]
public partial class SpawnableMapObject { }
[System.Serializable]
public partial class SpawnableOutsideObjectWithRarity { }
[System.Serializable]
public partial class RandomWeatherWithVariables { }
public partial class LevelAmbienceLibrary : ScriptableObject { }

[System.Serializable]
public partial class IntWithRarity
{
	public int id;
	public int rarity;
	public LevelAmbienceLibrary overrideLevelAmbience;

	public IntWithRarity(int id, int rarity, LevelAmbienceLibrary overrideLevelAmbience = null)
	{
		this.id = id;
		this.rarity = rarity;
		this.overrideLevelAmbience = overrideLevelAmbience;
	}
}
