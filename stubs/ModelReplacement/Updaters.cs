// Stand-in for ModelReplacementAPI's updaters, written from this project's calls to them: a model
// follows its player's stock rig, each model bone taking the world rotation of the stock bone of the
// same name; the body against the stock body, the first-person arms against the stock arms.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement.AvatarBodyUpdater {
    public class AvatarUpdater {
        private Rig rig;
        public Transform HandTransformRight => rig.Stock("hand.R");
        public Transform HandTransformLeft => rig.Stock("hand.L");
        public void AssignModelReplacement(GameObject player, GameObject model) {
            PlayerControllerB controller = player.GetComponent<PlayerControllerB>();
            rig = new Rig(controller.transform, controller.thisPlayerBody, model.transform);
        }
        public void Update() => rig.Follow();
        public Transform GetAvatarTransformFromBoneName(string boneName) => rig.Model(boneName);
    }

    // A model's bones paired by name with a stock rig's.
    internal sealed class Rig {
        private readonly Transform anchor, model;
        private readonly Dictionary<string, Transform> stockBones, modelBones;
        private readonly List<(Transform model, Transform stock)> pairs = new List<(Transform, Transform)>();
        internal Rig(Transform anchor, Transform stockRoot, Transform model) {
            this.anchor = anchor;
            this.model = model;
            stockBones = Bones(stockRoot);
            modelBones = Bones(model);
            // Parents come before their children, so each world rotation is set under a posed parent.
            foreach (Transform bone in model.GetComponentsInChildren<Transform>(true))
                if (bone != model && stockBones.TryGetValue(bone.name, out Transform stock)) pairs.Add((bone, stock));
        }
        private static Dictionary<string, Transform> Bones(Transform root) {
            var bones = new Dictionary<string, Transform>();
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true)) bones.TryAdd(bone.name, bone);
            return bones;
        }
        internal Transform Stock(string name) => stockBones.TryGetValue(name, out Transform bone) ? bone : null;
        internal Transform Model(string name) => modelBones.TryGetValue(name, out Transform bone) ? bone : null;
        internal void Follow() {
            if (!model) return;
            model.SetPositionAndRotation(anchor.position, anchor.rotation);
            foreach ((Transform bone, Transform stock) in pairs) bone.rotation = stock.rotation;
        }
    }
}

namespace ModelReplacement.Scripts.Player {
    using ModelReplacement.AvatarBodyUpdater;

    public class ViewModelUpdater {
        private Rig rig;
        public Transform HandTransformRight => rig.Stock("hand.R");
        public Transform HandTransformLeft => rig.Stock("hand.L");
        public virtual void AssignViewModelReplacement(GameObject player, GameObject model) {
            Transform arms = player.GetComponent<PlayerControllerB>().playerModelArmsMetarig;
            rig = new Rig(arms, arms, model.transform);
        }
        public Transform GetViewModelTransformFromBoneName(string boneName) => rig.Model(boneName);
        public Transform GetArmTransformFromBoneName(string boneName) => rig.Stock(boneName);
        protected internal virtual void UpdateViewModel() => rig.Follow();
    }
}
