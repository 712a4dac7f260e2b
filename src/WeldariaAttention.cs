using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
namespace ZenreVex;

/// <summary>
/// Picks what the head and eyes look at: nearby talking players first, then visible enemies, then
/// visible unheld items.
/// </summary>
internal sealed class WeldariaAttention
{
    private readonly Dictionary<PlayerControllerB, float> heard = new();
    private PlayerControllerB speaker;
    private AttentionKind kind;

    public bool Resolve(PlayerControllerB player, Transform root, Vector3 head, Vector3 forward, float now, out Vector3 direction)
    {
        direction = forward;
        Vector3? point = Speaker(player, head, now);
        kind = AttentionKind.Player;
        if (!point.HasValue)
        {
            point = Nearest(Object.FindObjectsOfType<EnemyAI>(), e => !e.isEnemyDead, Plugin.EnemiesRange.Value, head, forward);
            kind = AttentionKind.Enemy;
        }
        if (!point.HasValue)
        {
            point = Nearest(Object.FindObjectsOfType<GrabbableObject>(), i => !i.isHeld, Plugin.ItemsRange.Value, head, forward);
            kind = AttentionKind.Item;
        }
        if (!point.HasValue) return false;
        direction = (point.Value - head).normalized;
        return true;
    }

    public void Reset()
    {
        speaker = null;
        heard.Clear();
    }

    private Vector3? Speaker(PlayerControllerB player, Vector3 head, float now)
    {
        float range = Plugin.TalkingPlayersRange.Value;
        var round = StartOfRound.Instance;
        PlayerControllerB nearest = null;
        bool keep = false;
        float best = float.MaxValue;
        if (range > 0f && round && round.allPlayerScripts != null)
            foreach (var other in round.allPlayerScripts)
            {
                if (!other || other == player || !other.isPlayerControlled || other.isPlayerDead || !other.gameplayCamera) continue;
                float distance = Vector3.Distance(head, other.gameplayCamera.transform.position);
                if (distance > range) continue;
                if (WeldariaVoiceActivity.IsSpeaking(other)) heard[other] = now;
                // A player heard within the pause hold still counts, so a short pause keeps the
                // speaker.
                if (!heard.TryGetValue(other, out float last) || now - last > Plugin.SpeechPauseHold.Value) continue;
                if (kind == AttentionKind.Player && other == speaker) keep = true;
                if (distance < best) { best = distance; nearest = other; }
            }
        // The speaker already looked at is kept while it counts; otherwise the nearest one is taken.
        speaker = keep ? speaker : nearest;
        return speaker ? speaker.gameplayCamera.transform.position : null;
    }

    private static Vector3? Nearest<T>(T[] candidates, System.Func<T, bool> valid, float range, Vector3 head, Vector3 forward) where T : Component
    {
        Vector3? found = null;
        float best = float.MaxValue;
        // A range of 0 turns the kind off.
        if (range <= 0f) return null;
        foreach (var candidate in candidates)
        {
            if (!candidate || !valid(candidate)) continue;
            Vector3 offset = candidate.transform.position - head;
            float distance = offset.magnitude;
            // A positive dot product with forward means under 90 degrees, in front of the head.
            if (distance > range || Vector3.Dot(offset, forward) <= 0f || distance >= best) continue;
            best = distance;
            found = candidate.transform.position;
        }
        return found;
    }
}
