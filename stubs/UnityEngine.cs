/*
 * Stand-in for the Unity engine: objects with Unity's destroyed-is-null semantics, game objects
 * with components and a transform hierarchy, the mesh and material data the preview combines, and
 * the frame loop (EngineLoop) that calls Awake, Update and OnDestroy. It renders nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;

        public string name { get => _name; set => _name = value ?? ""; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.m_destroyed;
        public static bool operator ==(Object a, Object b) =>
            a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once in this stub, whereas Unity defers it to the end of the
        /// frame. A destroyed component also stays in its game object's list, so GetComponent can
        /// still return it, unlike Unity, where it is removed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject clone = source.Clone(null);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.AwakeTree();
            return original is GameObject ? (T)(Object)clone : clone.GetComponent(original.GetType()) as T;
        }

        /// <summary>A copy under the parent; it wakes only when the parent is active.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject clone = ((original as GameObject) ?? (original as Component).gameObject).Clone(parent);
            clone.name = original.name + "(Clone)";
            clone.AwakeTree();
            return original is GameObject ? (T)(Object)clone : clone.GetComponent(original.GetType()) as T;
        }

        internal static void Message(object target, string method)
        {
            MethodInfo info = null;
            for (Type type = target.GetType(); type != null && info == null; type = type.BaseType)
                info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            info?.Invoke(target, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal bool m_awoken;
        internal Component CloneComponent() => (Component)MemberwiseClone();

        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Message(this, "Awake");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            var transform = new Transform();
            AttachComponent(transform);
            Live.Add(this);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating runs nothing in this stub, and activating only wakes components, whereas
        /// Unity also calls OnDisable and OnEnable.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }

        private void AttachComponent(Component component)
        {
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in _components.ToArray())
                if (component.m_awoken) Message(component, "OnDestroy");
            foreach (Component component in _components) component.m_destroyed = true;
            transform.SetParent(null, true);
            m_destroyed = true;
            Live.Remove(this);
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in _components.ToArray()) component.Wake();
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.AwakeTree();
        }

        internal GameObject Clone(Transform parent)
        {
            var clone = new GameObject(parent == null ? name + "(Clone)" : name) { activeSelf = activeSelf };
            clone.transform.CopyLocal(transform);
            clone.transform.SetParent(parent, false);
            foreach (Component component in _components.Skip(1))
            {
                Component copy = component.CloneComponent();
                copy.m_destroyed = false;
                copy.m_awoken = false;
                clone.AttachComponent(copy);
            }
            foreach (Transform child in transform) child.gameObject.Clone(clone.transform);
            return clone;
        }

        internal IEnumerable<Component> Components => _components;
    }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix =>
            (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRotation; }
        }

        internal void CopyLocal(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        private readonly Dictionary<int, Vector4> _properties = new Dictionary<int, Vector4>();

        public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(_properties);
        public void SetPropertyBlock(MaterialPropertyBlock block) => block.CopyTo(_properties);
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        public void SetVector(int id, Vector4 value) => _vectors[id] = value;
        internal void CopyFrom(Dictionary<int, Vector4> source) { _vectors.Clear(); foreach (var pair in source) _vectors[pair.Key] = pair.Value; }
        internal void CopyTo(Dictionary<int, Vector4> target) { target.Clear(); foreach (var pair in _vectors) target[pair.Key] = pair.Value; }
    }

    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        private List<Vector3> _vertices = new List<Vector3>();
        private List<int[]> _subMeshes = new List<int[]>();
        private readonly Dictionary<int, List<Vector2>> _uvs = new Dictionary<int, List<Vector2>>();

        public bool isReadable { get; set; } = true;
        public int vertexCount => _vertices.Count;
        public int subMeshCount => _subMeshes.Count;
        public Vector3[] vertices { get => _vertices.ToArray(); set => _vertices = value.ToList(); }

        /// <summary>
        /// Indices are not checked against the vertex count, and a submesh index past the end grows
        /// the list with empty submeshes. Unity rejects an out-of-range submesh index instead.
        /// </summary>
        public void SetTriangles(int[] triangles, int subMesh)
        {
            while (_subMeshes.Count <= subMesh) _subMeshes.Add(Array.Empty<int>());
            _subMeshes[subMesh] = triangles;
        }

        public uint GetIndexCount(int subMesh) => (uint)_subMeshes[subMesh].Length;
        public MeshTopology GetTopology(int subMesh) => MeshTopology.Triangles;
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = new List<Vector2>(uvs);

        /// <summary>
        /// The vertices a submesh's indices span, from the lowest to the highest index.
        /// </summary>
        public Rendering.SubMeshDescriptor GetSubMesh(int index)
        {
            int[] indices = _subMeshes[index];
            int first = indices.Length == 0 ? 0 : indices.Min();
            return new Rendering.SubMeshDescriptor { indexCount = indices.Length, firstVertex = first,
                vertexCount = indices.Length == 0 ? 0 : indices.Max() - first + 1 };
        }

        /// <summary>
        /// Copies each input's submesh into this mesh, transformed when useMatrices is set, into
        /// one submesh when mergeSubMeshes is set or one submesh per input otherwise.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            // UV channels set with SetUVs are not carried into the combined mesh, and the lightmap
            // flag is ignored, whereas Unity combines the inputs' UVs too.
            var vertices = new List<Vector3>();
            var subMeshes = new List<int[]>();
            var merged = new List<int>();
            foreach (CombineInstance input in combine)
            {
                Rendering.SubMeshDescriptor part = input.mesh.GetSubMesh(input.subMeshIndex);
                int offset = vertices.Count - part.firstVertex;
                for (int i = 0; i < part.vertexCount; i++)
                {
                    Vector3 vertex = input.mesh._vertices[part.firstVertex + i];
                    vertices.Add(useMatrices ? input.transform.MultiplyPoint(vertex) : vertex);
                }
                int[] indices = input.mesh._subMeshes[input.subMeshIndex].Select(index => index + offset).ToArray();
                if (mergeSubMeshes) merged.AddRange(indices);
                else subMeshes.Add(indices);
            }
            if (mergeSubMeshes) subMeshes.Add(merged.ToArray());
            _vertices = vertices;
            _subMeshes = subMeshes;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public bool isSupported { get; set; } = true;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Any name yields a new shader in this stub, unlike Unity, where Find returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        /// <summary>
        /// Only the shader, color, render queue, name and main texture are copied. Vectors and
        /// floats set on the source are lost, whereas Unity's copy constructor copies all
        /// properties.
        /// </summary>
        public Material(Material source) { shader = source.shader; color = source.color; renderQueue = source.renderQueue; name = source.name; mainTexture = source.mainTexture; }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get; set; }
        public float GetFloat(string property) => _floats.TryGetValue(property, out float value) ? value : 0f;
        public void SetFloat(string property, float value) => _floats[property] = value;
        public void SetVector(int id, Vector4 value) => _vectors[id] = value;
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>
        /// The stand-in reads no Unity asset bundles: any data yields no bundle, as Unity does for
        /// data it cannot read.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] data) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) => m_destroyed = true;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static RuntimePlatform platform =>
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is always Null here, whereas Unity reports the actual graphics API and gives Null
        /// only when running without graphics.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// This reads the clock at each call, whereas Unity's unscaledTime holds the time at the
        /// start of the current frame.
        /// </summary>
        public static float unscaledTime => realtimeSinceStartup;
    }

    public enum KeyCode { None = 0, Return = 13, Escape = 27, E = 101, G = 103, LeftShift = 304, LeftControl = 306 }

    /// <summary>
    /// Keys held down this frame; the host presses and releases them.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static void Press(KeyCode key) => Held.Add(key);
        public static void Release(KeyCode key) => Held.Remove(key);
    }

    /// <summary>
    /// The engine's frame loop: each Tick calls Update on every enabled behaviour of every live,
    /// active game object.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Only Update is sent. Unity also calls Start before a behaviour's first Update, and
        /// LateUpdate after all Updates, and neither happens here.
        /// </summary>
        public static void Tick()
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component component in go.Components.ToArray())
                    if (component is Behaviour behaviour && behaviour.m_awoken && behaviour.enabled && behaviour) Object.Message(behaviour, "Update");
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4 }

    public enum RenderQueue { GeometryLast = 2500 }

    public struct SubMeshDescriptor
    {
        public int indexCount { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>A scroll bar; 1 is the top of a vertical one.</summary>
    public class Scrollbar : UnityEngine.Behaviour
    {
        public float value { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The event system; src/ only imports the namespace.</summary>
    public class EventSystem : UnityEngine.Behaviour { }
}

namespace TMPro
{
    /// <summary>TextMesh Pro's text; src/ only imports the namespace.</summary>
    public class TMP_Text : UnityEngine.Behaviour { }
}
