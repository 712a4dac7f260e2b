/*
 * Tells whether a player is speaking by reading a voice-chat state object through reflection. The
 * state comes from the player's own fields when present, otherwise from a per-player cache.
 * Failing both, it comes from a lookup on the round's voice chat module, which runs at most once
 * per second per player.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace ZenreVex;
internal static class WeldariaVoiceActivity
{
    private static readonly Dictionary<int, float> retry =
        new Dictionary<int, float>();
    private static readonly Dictionary<int, object> states =
        new Dictionary<int, object>();
    private static System.Type commsType;
    private static object comms;

    internal static bool IsSpeaking(PlayerControllerB player)
    {
        object state =
            WeldariaFace.Read(player, "voicePlayerState") ??
            WeldariaFace.Read(
                WeldariaFace.Read(player, "currentVoiceChatIngameSettings"),
                "_playerState");
        // Cached states and retry times are keyed by the player's instance ID.
        int id = player.GetInstanceID();
        if (state == null && states.TryGetValue(id, out object cached))
            state = cached;

        if (state == null &&
            (!retry.TryGetValue(id, out float next) ||
             Time.unscaledTime >= next))
        {
            // The retry time is set before the lookup, so a failed lookup is tried again one
            // second of unscaled time later.
            retry[id] = Time.unscaledTime + 1f;
            comms = WeldariaFace.Read(
                StartOfRound.Instance, "voiceChatModule");
            if (comms != null)
            {
                commsType = comms.GetType();
                // The local player is looked up by the module's LocalPlayerName, and other players
                // by their voicePlayerName.
                string voiceName = player.IsOwner ?
                    WeldariaFace.Read(comms, "LocalPlayerName") as string :
                    WeldariaFace.Read(player, "voicePlayerName") as string;
                if (!string.IsNullOrEmpty(voiceName))
                    try
                    {
                        // FindPlayer(string) is found and invoked by reflection. Exceptions are
                        // swallowed, and a state that is found is cached.
                        state = commsType.GetMethod(
                            "FindPlayer",
                            new[] { typeof(string) })?.Invoke(
                                comms, new object[] { voiceName });
                        if (state != null)
                            states[id] = state;
                    }
                    catch { }
            }
        }

        // A state reporting IsConnected false never counts as speaking. If an Amplitude value is
        // present, the flag and level go to WeldariaAttentionSelection.ActiveSpeech; otherwise the
        // flag alone decides.
        bool speaking = WeldariaFace.Read(state, "IsSpeaking") is bool active &&
                        active;
        if (WeldariaFace.Read(state, "IsConnected") is bool connected &&
            !connected)
            return false;
        return WeldariaFace.Read(state, "Amplitude") is float level
            ? WeldariaAttentionSelection.ActiveSpeech(speaking, level)
            : speaking;
    }
}
