// Each test plays the host as the example does, in a world of its own: the engine's state is
// static, so tests run one at a time and each cleans up after itself.
using System;
using System.IO;
using EndfieldSuits.Example;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndfieldSuits.Tests {
    public abstract class World : IDisposable {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected GameObject Plugins;
        protected Round Round;
        private Action<ScriptableRenderContext, Camera> probe;

        protected World() => Console.SetOut(Log);

        protected void LoadPlugin() => Plugins = Host.LoadPlugins();

        protected void StartRound() {
            Host.WriteSuitPack();
            LoadPlugin();
            Round = new Round();
        }

        protected static BodyReplacementBase Wear(PlayerControllerB player, string suit) {
            ModelReplacementAPI.SetPlayerSuit(player, suit);
            Time.RunFrame(1f / 60f);
            return ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase replacement) ? replacement : null;
        }

        // Looks at the scene while a camera renders, after the plugin's own handlers.
        protected void WhileRendering(Action look) {
            probe = (context, camera) => look();
            RenderPipelineManager.beginCameraRendering += probe;
        }

        protected static float Mouth(GameObject model) {
            SkinnedMeshRenderer face = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            return face.GetBlendShapeWeight(1) + face.GetBlendShapeWeight(2);
        }

        protected static void Close(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        public void Dispose() {
            RenderPipelineManager.beginCameraRendering -= probe;
            Round?.Dispose();
            Object.Destroy(Plugins);
            new Harmony("com.endfieldsuits.lethalcompany").UnpatchAll("com.endfieldsuits.lethalcompany");
            Console.SetOut(console);
        }
    }
}
