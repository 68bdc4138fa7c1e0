/*
 * Feeds a player's voice-chat loudness into an EndfieldMouth, closing the mouth whenever the voice
 * would not be heard. For the local player, muting or a missing local name resets the mouth. For
 * remote players, CanHear checks mute states, volumes, the per-player volume setting, and distance
 * and rolloff from the active audio listener. The custom rolloff curve is cached per audio source
 * between calls.
 */
using GameNetcodeStuff;
using Dissonance;
using UnityEngine;

namespace EndfieldSuits {
    internal sealed class EndfieldSpeech {
        private readonly EndfieldMouth mouth;
        private AudioSource rolloffSource;
        private AnimationCurve rolloffCurve;
        private EndfieldSpeech(EndfieldMouth mouth) {
            this.mouth = mouth;
        }
        internal static EndfieldSpeech Create(GameObject body) {
            EndfieldMouth mouth = EndfieldMouth.Create(body);
            return mouth != null ? new EndfieldSpeech(mouth) : null;
        }
        internal void Update(PlayerControllerB player, bool local) {
            StartOfRound round = StartOfRound.Instance;
            DissonanceComms comms = round ? round.voiceChatModule : null;
            // Any failed check resets the mouth straight to closed rather than easing it.
            if (!comms || !comms.isActiveAndEnabled ||
                (local ? comms.IsMuted || string.IsNullOrEmpty(comms.LocalPlayerName) : !CanHear(player, round))) {
                Reset();
                return;
            }
            Dissonance.VoicePlayerState state = local ? comms.FindPlayer(comms.LocalPlayerName) : player.voicePlayerState;
            // When the player is not speaking, Apply eases the mouth toward closed instead of
            // snapping it.
            float amplitude = state != null && state.IsConnected && state.IsSpeaking ? state.Amplitude : 0f;
            mouth.Apply(amplitude);
        }
        private bool CanHear(PlayerControllerB player, StartOfRound round) {
            Dissonance.VoicePlayerState state = player.voicePlayerState;
            AudioSource source = player.currentVoiceChatAudioSource;
            if (state == null || state.IsLocallyMuted || state.Volume <= 0f || !source || !source.isActiveAndEnabled ||
                source.mute || source.volume <= 0f)
                return false;
            float[] volumes = SoundManager.Instance ? SoundManager.Instance.playerVoiceVolumes : null;
            // Entries are indexed by client id, and a setting at or below -70 counts as silent.
            // Ids outside the array skip this check.
            if (volumes != null && player.playerClientId < (ulong)volumes.Length && volumes[player.playerClientId] <= -70f)
                return false;
            // A voice that is not fully 3D counts as heard at any distance.
            if (source.spatialBlend < 1f)
                return true;
            PlayerControllerB localPlayer = round.localPlayerController;
            AudioListener listener = localPlayer ? localPlayer.activeAudioListener : null;
            // Falls back to the round's listener when the local player's listener is missing or
            // inactive.
            if (!listener || !listener.isActiveAndEnabled) listener = round.audioListener;
            if (!listener || !listener.isActiveAndEnabled) return false;
            float distance = Vector3.Distance(listener.transform.position, source.transform.position);
            if (distance >= source.maxDistance) return false;
            if (source.rolloffMode != AudioRolloffMode.Custom) return true;
            // The curve is fetched again only when the voice source changes.
            if (rolloffSource != source) {
                rolloffSource = source;
                rolloffCurve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            }
            // The curve is sampled at normalized distance, so 10 units with a maxDistance of 40
            // samples it at 0.25. A result of 0.001 or less counts as inaudible.
            return rolloffCurve == null || rolloffCurve.Evaluate(distance / source.maxDistance) > 0.001f;
        }
        internal void Reset() => mouth.Reset();
    }
}
