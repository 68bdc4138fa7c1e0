// Stand-in for Dissonance, the game's voice chat: no voice network or microphone is here, so the
// host says who is connected and speaking, and how loud.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance {
    public sealed class DissonanceComms : MonoBehaviour {
        public bool IsMuted;
        public string LocalPlayerName;
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();
        public VoicePlayerState FindPlayer(string playerId) => Players.Find(player => player.Name == playerId);
    }

    public sealed class VoicePlayerState {
        public string Name;
        public bool IsConnected, IsSpeaking, IsLocallyMuted;
        public float Amplitude, Volume = 1f;
    }
}
