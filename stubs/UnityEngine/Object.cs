// Stand-in for the Unity engine's object model and player loop: objects, game objects, components
// with their messages, transforms and time. The engine itself is not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine {
    public class Object {
        // Every component of a live game object, in the order added; the player loop runs these.
        internal static readonly List<Component> Scene = new List<Component>();
        [NonSerialized] private bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Takes effect at once: children are destroyed first, then the game object's own
        /// components, with OnDisable and OnDestroy run inside this call. Unity's Destroy waits
        /// until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) {
            if (!obj) return;
            if (obj is GameObject gameObject) {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.Skip(1).ToArray()) Destroy(component);
                gameObject.transform.parent = null;
                Scene.Remove(gameObject.transform);
                ((Object)gameObject.transform).destroyed = true;
            } else if (obj is Component component) {
                if (component is MonoBehaviour behaviour) {
                    if (behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
                    behaviour.Send("OnDestroy");
                }
                component.gameObject.components.Remove(component);
                Scene.Remove(component);
            }
            obj.destroyed = true;
        }

        // A component joins the scene: Awake, and OnEnable where it is active.
        internal static void Activate(Component component) {
            Scene.Add(component);
            if (!(component is MonoBehaviour behaviour)) return;
            // Awake is sent even when the game object is inactive; Unity waits until the object is
            // first active before calling Awake.
            behaviour.Send("Awake");
            if (behaviour.isActiveAndEnabled) behaviour.Send("OnEnable");
        }

        // Copies the object's hierarchy: new game objects and components, references inside it
        // pointing into the copy, and Awake and OnEnable run on the new behaviours.
        public static GameObject Instantiate(GameObject original) {
            Transform root = original.transform;
            var created = Serialization.Copy(original, o => o is GameObject g ? g.transform.IsChildOf(root) :
                o is Component c && c.transform.IsChildOf(root));
            GameObject copy = (GameObject)created[0];
            copy.name = original.name + "(Clone)";
            // The copy is a root, placed where the original stands.
            copy.transform.Detach();
            copy.transform.SetPositionAndRotation(root.position, root.rotation);
            foreach (Component component in created.OfType<Component>()) Activate(component);
            return copy;
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];
        public GameObject(string name) {
            this.name = name;
            AddComponent(typeof(Transform));
        }
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the enabled
        /// behaviours below it, and Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public Component AddComponent(Type componentType) {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            Activate(component);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found) {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component {
        /// <summary>
        /// A plain field: setting it sends no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        [NonSerialized] internal bool started;
        // Unity's messages are found by name, private ones and those of base classes too.
        internal void Send(string message) {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    // Local and world poses, without scale.
    public sealed class Transform : Component {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent {
            get => parentTransform;
            set {
                Vector3 keptPosition = position;
                Quaternion keptRotation = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                SetPositionAndRotation(keptPosition, keptRotation);
            }
        }
        internal void Detach() => parentTransform = null;
        public Vector3 position {
            get => parentTransform ? parentTransform.position + parentTransform.rotation * localPosition : localPosition;
            set => localPosition = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position) : value;
        }
        public Quaternion rotation {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.rotation = rotation;
            this.position = position;
        }
        public bool IsChildOf(Transform parent) {
            for (Transform t = this; t; t = t.parentTransform) if (t == parent) return true;
            return false;
        }
    }

    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        // Stand-in only: one pass of the player loop. Pending Starts, then LateUpdate on every enabled
        // behaviour of an active object, then each enabled camera renders.
        public static void RunFrame(float delta) {
            frameCount++;
            time += delta;
            deltaTime = unscaledDeltaTime = delta;
            foreach (MonoBehaviour behaviour in Object.Scene.OfType<MonoBehaviour>().ToArray()) {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                behaviour.Send("Start");
            }
            // No Update or FixedUpdate is sent in this loop, unlike Unity's, so code that runs
            // only in those never runs here.
            foreach (MonoBehaviour behaviour in Object.Scene.OfType<MonoBehaviour>().ToArray())
                if (behaviour.isActiveAndEnabled) behaviour.Send("LateUpdate");
            RenderPipelineManager.Render(Object.Scene.OfType<Camera>().Where(camera => camera.isActiveAndEnabled).ToList());
        }
    }
}
