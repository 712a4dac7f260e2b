/*
 * Hides or shows a player model's veil renderers each frame from the Veils table, keyed by the
 * owner's client id.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static ZenreVex.Plugin;

namespace ZenreVex;

public class WeldariaVeil : MonoBehaviour {
	public PlayerControllerB Player;
	Renderer[] veilRenderers;

	void Awake() {
		veilRenderers = GetComponentsInChildren<Renderer>(true)
			.Where(r => r.name.EndsWith("_Veil") || r.name.EndsWith("MoonlightWhispers_Sheer_28")).ToArray();
	}

	public void SetVisible(bool visible) {
		foreach (var r in veilRenderers)
			if (r) r.forceRenderingOff = !visible;
	}

	void LateUpdate() {
		if (!Player) return;
		// A player with no entry keeps the veil shown.
		SetVisible(!Veils.TryGetValue(Player.OwnerClientId, out bool b) || b);
	}

	void OnDestroy() => SetVisible(true);
}
