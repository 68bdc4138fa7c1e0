// Stand-in for the Unity engine's assets and the components that show them: asset bundles, shaders,
// materials, meshes with blend shapes, skinned mesh renderers, humanoid animators and cameras.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
    public sealed class AssetBundle : Object {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        public static AssetBundle LoadFromFile(string path) {
            if (!File.Exists(path)) return null;
            using (var input = new BinaryReader(File.OpenRead(path))) {
                string[] names = Enumerable.Range(0, input.ReadInt32()).Select(_ => input.ReadString()).ToArray();
                Serialization.Load(input, new List<Object>(), out List<Object> roots);
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                for (int i = 0; i < names.Length; i++) bundle.assets.Add(names[i], roots[i]);
                return bundle;
            }
        }
        // Stand-in only: stores assets under their names in this stand-in's own format.
        public static void Write(string path, IDictionary<string, Object> assets) {
            using (var output = new BinaryWriter(File.Create(path))) {
                output.Write(assets.Count);
                foreach (string name in assets.Keys) output.Write(name);
                Serialization.Save(output, assets.Values.ToList(), _ => true, new List<Object>());
            }
        }
        public bool Contains(string name) => assets.ContainsKey(name);
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;
        public void Unload(bool unloadAllLoadedObjects) {
            if (unloadAllLoadedObjects) foreach (Object asset in assets.Values) Destroy(asset);
            Destroy(this);
        }
    }

    public sealed class Shader : Object {
        // Shaders that the host made available, as the game's own shaders are in Unity.
        private static readonly List<Shader> available = new List<Shader>();
        /// <summary>
        /// Starts true and can be set; in Unity, isSupported is read-only and tells whether the
        /// shader can run on the current hardware.
        /// </summary>
        public bool isSupported = true;
        public Shader(string name) {
            this.name = name;
            available.Add(this);
        }
        public static Shader Find(string name) => available.FirstOrDefault(shader => shader && shader.name == name);
    }

    public class Texture : Object { }

    public sealed class Material : Object {
        public Shader shader;
        /// <summary>
        /// Starts at 2000 whatever the shader is; in Unity, a material with no queue of its own
        /// reports its shader's queue.
        /// </summary>
        public int renderQueue = 2000;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Material(Shader shader) => this.shader = shader;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// Only override tags are looked up and searchFallbacks is ignored; Unity also reads the
        /// tags the shader itself defines.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out string value) ? value : "";
    }

    public sealed class Mesh : Object {
        private readonly List<string> blendShapes = new List<string>();
        public int blendShapeCount => blendShapes.Count;
        public string GetBlendShapeName(int shapeIndex) => blendShapes[shapeIndex];
        // No vertices are kept, so only the shape's name counts.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) {
            if (!blendShapes.Contains(shapeName)) blendShapes.Add(shapeName);
        }
    }

    public sealed class SkinnedMeshRenderer : Component {
        public Mesh sharedMesh;
        private Material[] materials = new Material[0];
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public enum HumanBodyBones {
        Head = 10,
        LeftThumbProximal = 24, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate,
        LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal,
        LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate,
        RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal,
        RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
    }

    public sealed class Animator : Behaviour {
        // The humanoid avatar: which transform plays each human bone.
        public readonly Dictionary<HumanBodyBones, Transform> humanBones = new Dictionary<HumanBodyBones, Transform>();
        /// <summary>
        /// True once any bone is mapped; in Unity it tells whether the assigned avatar is humanoid.
        /// </summary>
        public bool isHuman => humanBones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => humanBones.TryGetValue(humanBoneId, out Transform bone) ? bone : null;
    }

    public sealed class Camera : Behaviour { }
}
