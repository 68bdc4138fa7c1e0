// Stand-in for ModelReplacementAPI, another maker's mod, written from this project's calls to it:
// suits registered by name, the replacement put on a player who wears one, and the replacement's
// base class that makes and updates its models.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors;
using ModelReplacement.Scripts;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModelReplacement {
    public enum ViewState { ThirdPerson, FirstPerson }

    public static class ModelReplacementAPI {
        private static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();
        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType) =>
            suits[suitNameToReplace] = bodyReplacementType;
        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement) =>
            player.gameObject.TryGetComponent(out modelReplacement);
        // Host side: the game calls this when a player puts on a suit. An earlier replacement comes
        // off; a suit with no registered model leaves the stock body.
        public static void SetPlayerSuit(PlayerControllerB player, string suitName) {
            if (GetPlayerModelReplacement(player, out BodyReplacementBase earlier)) Object.Destroy(earlier);
            if (suits.TryGetValue(suitName, out Type type)) player.gameObject.AddComponent(type);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour {
        public PlayerControllerB controller;
        public ViewStateManager viewState;
        public AvatarUpdater avatar;
        public ViewModelUpdater viewModelAvatar;
        public GameObject replacementModel, replacementViewModel, replacementDeadBody;
        private bool visorHidden;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual GameObject LoadAssetsAndReturnViewModel() => null;
        protected virtual ViewModelUpdater GetViewModelUpdater() => new ViewModelUpdater();
        protected virtual void OnDeath() { }

        protected virtual void Awake() {
            controller = GetComponent<PlayerControllerB>();
            viewState = new ViewStateManager(controller);
            avatar = new AvatarUpdater();
        }

        protected virtual void Start() {
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            avatar.AssignModelReplacement(gameObject, replacementModel);
            GameObject arms = LoadAssetsAndReturnViewModel();
            if (arms) {
                replacementViewModel = Instantiate(arms);
                viewModelAvatar = GetViewModelUpdater();
                viewModelAvatar.AssignViewModelReplacement(gameObject, replacementViewModel);
            }
            visorHidden = viewState.localPlayer && controller.localVisor &&
                replacementModel.TryGetComponent(out OffsetBuilder offsets) && offsets.RemoveHelmet;
            if (visorHidden) controller.localVisor.gameObject.SetActive(false);
        }

        public virtual void LateUpdate() {
            // The dead body is made once, where the player fell.
            if (controller.isPlayerDead && !replacementDeadBody) {
                replacementDeadBody = Instantiate(LoadAssetsAndReturnModel());
                replacementDeadBody.transform.SetPositionAndRotation(transform.position, transform.rotation);
                OnDeath();
            }
            avatar.Update();
            viewModelAvatar?.UpdateViewModel();
        }

        protected virtual void OnDestroy() {
            Destroy(replacementModel);
            Destroy(replacementViewModel);
            Destroy(replacementDeadBody);
            if (visorHidden && controller.localVisor) controller.localVisor.gameObject.SetActive(true);
        }
    }
}

namespace ModelReplacement.Monobehaviors {
    // Carried on a suit's model; only the helmet setting is read here.
    public sealed class OffsetBuilder : MonoBehaviour {
        public bool RemoveHelmet;
    }
}

namespace ModelReplacement.Scripts {
    public sealed class ViewStateManager {
        private readonly PlayerControllerB controller;
        public ViewStateManager(PlayerControllerB controller) => this.controller = controller;
        public bool localPlayer => GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController == controller;
        public ViewState GetViewState() =>
            localPlayer && !controller.isPlayerDead && controller.gameplayCamera && controller.gameplayCamera.isActiveAndEnabled ?
                ViewState.FirstPerson : ViewState.ThirdPerson;
    }
}
