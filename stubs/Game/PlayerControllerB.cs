// Stand-in for the game's player controller: the state that the plugin reads, the stock body and
// arms rigs, the helmet visor, and the two interaction methods with their camera rays. The game's
// networking, input and animation are not here; the host sets this state.
using System.Runtime.CompilerServices;
using Dissonance;
using UnityEngine;

namespace GameNetcodeStuff {
    public class PlayerControllerB : MonoBehaviour {
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead, isCrouching, performingEmote, isSprinting;
        public bool inSpecialInteractAnimation, isFreeCamera;
        public Camera gameplayCamera;
        // The stock body rig's root and the stock first-person arms rig's root, under the camera.
        public Transform thisPlayerBody, playerModelArmsMetarig;
        public Transform[] bodyParts;
        public Transform localVisor, serverItemHolder;
        public GrabbableObject currentlyHeldObjectServer;
        public VoicePlayerState voicePlayerState;
        public AudioSource currentVoiceChatAudioSource;
        public AudioListener activeAudioListener;
        public Ray interactRay;

        // Not inlined, so that a patch of these methods reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger() =>
            interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject() =>
            interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
    }
}
