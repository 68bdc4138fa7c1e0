// Stand-in for the game's round, network and sound managers: each sets its Instance on Awake and
// holds what the host puts there.
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour {
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public DissonanceComms voiceChatModule;
    public AudioListener audioListener;
    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour {
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class SoundManager : MonoBehaviour {
    public static SoundManager Instance;
    // Per-player voice volume in decibels, by client id.
    public float[] playerVoiceVolumes;
    private void Awake() => Instance = this;
}
