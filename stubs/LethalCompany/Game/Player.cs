// Stand-in for Lethal Company's player-facing behaviours: PlayerControllerB, entrances, interact triggers and grabbable items.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
	public partial class PlayerControllerB : NetworkBehaviour
	{
		public CharacterController thisController;
		public Camera gameplayCamera;
		public float movementSpeed = 4.6f;
		public float jumpForce = 13f;
		public bool isPlayerControlled;
		public bool isPlayerDead;
		public CauseOfDeath causeOfDeath;
		public bool isInsideFactory;
		public bool isInElevator;
		public bool isInHangarShipRoom;
		public bool inSpecialInteractAnimation;
		public bool isClimbingLadder;
		public bool inTerminalMenu;
		public bool disableMoveInput;
		public bool isJumping;
		public float fallValue;
		public float fallValueUncapped;

		/// <summary>
		/// Only sets the death flags and the cause; bodyVelocity, spawnBody, deathAnimation and
		/// positionOffset are ignored, whereas the game's method also spawns the dead body and
		/// drops the player's held items.
		/// </summary>
		public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
		{
			if (isPlayerDead) return;
			isPlayerDead = true;
			isPlayerControlled = false;
			this.causeOfDeath = causeOfDeath;
		}

		public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
		{
			if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
			if (thisController != null) thisController.enabled = false;
			transform.position = pos;
			if (thisController != null && enableController) thisController.enabled = true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LateUpdate()
		{
			// The game updates the camera, name plate and network position here; a grounded jump ends once it
			// stops rising.
			if (isJumping && fallValue <= 0f) isJumping = false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Jump_performed()
		{
			if (!isPlayerControlled || isPlayerDead || inSpecialInteractAnimation || disableMoveInput || isJumping) return;
			isJumping = true;
			fallValue = fallValueUncapped = jumpForce;
		}
	}
}

public partial class EntranceTeleport : NetworkBehaviour
{
	public bool isEntranceToBuilding;
	public Transform entrancePoint;
	public Transform exitPoint;
	public int entranceId;
	public int audioReverbPreset = -1;
	public AudioSource entrancePointAudio;
	public Animator thisEntranceAnimator;
	public EntranceTeleport exitScript;
	public bool gotExitPoint;
	public bool isOpening;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
		gotExitPoint = FindExitPoint();
	}

	public bool FindExitPoint()
	{
		exitScript = null;
		exitPoint = null;
		foreach (var other in Object.FindObjectsOfType<EntranceTeleport>())
			if (other.isEntranceToBuilding != isEntranceToBuilding && other.entranceId == entranceId)
			{
				exitScript = other;
				exitPoint = other.entrancePoint;
			}
		return exitPoint != null;
	}

	/// <summary>
	/// Moves only the local player and never syncs the move over the network, unlike the game's
	/// method, which also sends the teleport to the server so other clients see it.
	/// </summary>
	public void TeleportPlayer()
	{
		if (!gotExitPoint || exitScript == null || exitPoint == null) gotExitPoint = FindExitPoint();
		if (!gotExitPoint)
		{
			HUDManager.Instance?.DisplayTip("???", "The entrance appears to be blocked.");
			return;
		}
		var player = GameNetworkManager.Instance.localPlayerController;
		player.TeleportPlayer(exitPoint.position, true, exitPoint.rotation.eulerAngles.y);
		player.isInElevator = false;
		player.isInHangarShipRoom = false;
		player.isInsideFactory = isEntranceToBuilding;
		HUDManager.Instance?.SetClockVisible(!isEntranceToBuilding);
	}

	public void StartOpeningEntrance()
	{
		isOpening = true;
	}

	public void FinishOpeningEntrance(bool closeDoor)
	{
		isOpening = !closeDoor;
	}
}

[System.Serializable]
public partial class InteractEvent : UnityEngine.Events.UnityEvent<PlayerControllerB> { }

public partial class InteractTrigger : NetworkBehaviour
{
	public Sprite hoverIcon;
	public string hoverTip;
	public string holdTip;
	public bool interactable = true;
	public bool oneHandedItemAllowed = true;
	public bool twoHandedItemAllowed;
	public bool holdInteraction;
	public float timeToHold = 0.5f;
	public InteractEvent onInteract = new InteractEvent();
	public InteractEvent onInteractEarly = new InteractEvent();
	public InteractEvent onStopInteract = new InteractEvent();
	public InteractEvent onCancelAnimation = new InteractEvent();
}

public partial class GrabbableObject : NetworkBehaviour
{
	public Item itemProperties;
	public int scrapValue;
	public bool grabbable = true;
	public bool grabbableToEnemies = true;
	public bool isInFactory = true;
	public float fallTime;
	public Battery insertedBattery;
	public Rigidbody propBody;
	public MeshRenderer mainObjectRenderer;

	public void SetScrapValue(int setValueTo)
	{
		scrapValue = setValueTo;
		var node = GetComponentInChildren<ScanNodeProperties>();
		if (node == null)
		{
			Debug.LogError("Scan node is missing for item!: " + gameObject.name);
			return;
		}
		node.scrapValue = setValueTo;
		node.subText = "Value: $" + setValueTo;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public virtual void EnableItemMeshes(bool enable)
	{
		foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
			if (!renderer.gameObject.CompareTag("DoNotSet") && !renderer.gameObject.CompareTag("InteractTrigger")) renderer.enabled = enable;
		foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>())
			if (!renderer.gameObject.CompareTag("DoNotSet") && !renderer.gameObject.CompareTag("InteractTrigger")) renderer.enabled = enable;
	}
}
