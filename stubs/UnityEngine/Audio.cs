// Stand-in for the Unity engine's audio components: sources with their 3D settings and custom
// curves, and listeners. Nothing is played.
namespace UnityEngine {
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public sealed class AudioSource : Behaviour {
        public bool mute;
        public float volume = 1f, spatialBlend, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        private AnimationCurve rolloffCurve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloffCurve;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloffCurve = curve;
    }

    public sealed class AudioListener : Behaviour { }

    /// <summary>
    /// Holds no tangents, unlike Unity's Keyframe, so a curve here can only run straight between
    /// keys.
    /// </summary>
    public struct Keyframe {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        // Straight between keys, level past the ends.
        public float Evaluate(float time) {
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
}
