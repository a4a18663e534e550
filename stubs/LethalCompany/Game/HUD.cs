// Stand-in for Lethal Company's HUD: the clock element, tips and the scanner's node bookkeeping (no drawing).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class HUDManager : NetworkBehaviour
{
	public static HUDManager Instance { get; private set; }
	public HUDElement Clock = new HUDElement();
	public float playerPingingScan = -1f;
	// Nodes the scanner currently sees, and the ones shown on screen since the last ping.
	public readonly List<ScanNodeProperties> nodesOnScreen = new List<ScanNodeProperties>();
	public readonly List<ScanNodeProperties> scanNodes = new List<ScanNodeProperties>();
	private float updateScanInterval;

	private void Awake()
	{
		Instance = this;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (Clock.canvasGroup != null) Clock.canvasGroup.alpha += (Clock.targetAlpha - Clock.canvasGroup.alpha) * Mathf.Clamp01(10f * Time.deltaTime);
		if (playerPingingScan > -1f) playerPingingScan -= Time.deltaTime;
		var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
		if (player == null) return;
		if (updateScanInterval <= 0f)
		{
			updateScanInterval = 0.25f;
			AssignNewNodes(player);
		}
		updateScanInterval -= Time.deltaTime;
		scanNodes.RemoveAll(node => node == null || !nodesOnScreen.Contains(node));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetClockVisible(bool visible)
	{
		Clock.targetAlpha = visible ? 1f : 0f;
	}

	public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
	{
		Debug.Log((isWarning ? "[Warning tip] " : "[Tip] ") + headerText + ": " + bodyText);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AssignNewNodes(PlayerControllerB playerScript)
	{
		// The game sphere-casts 80 m ahead of the camera for scan-node colliders; stand-in physics hits nothing,
		// so only nodes handed to AttemptScanNode are seen.
		nodesOnScreen.Clear();
	}

	private void AttemptScanNode(ScanNodeProperties node, int i, PlayerControllerB playerScript)
	{
		if (!MeetsScanNodeRequirements(node, playerScript)) return;
		if (!nodesOnScreen.Contains(node)) nodesOnScreen.Add(node);
		if (playerPingingScan >= 0f && !scanNodes.Contains(node)) scanNodes.Add(node);
	}

	private bool MeetsScanNodeRequirements(ScanNodeProperties node, PlayerControllerB playerScript)
	{
		if (node == null) return false;
		float distance = Vector3.Distance(playerScript.transform.position, node.transform.position);
		if (distance >= node.maxRange || distance <= node.minRange) return false;
		var eye = playerScript.gameplayCamera != null ? playerScript.gameplayCamera.transform.position : playerScript.transform.position;
		return !node.requiresLineOfSight || !Physics.Linecast(eye, node.transform.position, 256, QueryTriggerInteraction.Ignore);
	}
}

[System.Serializable]
public class HUDElement
{
	public CanvasGroup canvasGroup;
	public float targetAlpha = 1f;
}

namespace UnityEngine
{
	// UnityEngine.UI's CanvasGroup (kept here: only the game's HUD elements use it).
	public class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
	}
}
