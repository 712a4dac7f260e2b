// Stand-in for Dissonance voice chat (Dissonance), as the game uses it: the comms module and each player's
// voice state. Plain data: the host sets IsSpeaking, Amplitude and IsConnected to make a player speak.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        readonly List<VoicePlayerState> players = new List<VoicePlayerState>();

        public string LocalPlayerName { get; set; }

        public VoicePlayerState FindPlayer(string playerId) => players.Find(p => p.Name == playerId);

        // A player joins the voice session under its name (the game stand-in does this on spawn).
        internal VoicePlayerState Join(string name)
        {
            var state = FindPlayer(name);
            if (state == null) players.Add(state = new VoicePlayerState(name));
            return state;
        }
    }

    public class VoicePlayerState
    {
        internal VoicePlayerState(string name) { Name = name; }

        public string Name { get; }
        public bool IsConnected { get; set; } = true;
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }
}
