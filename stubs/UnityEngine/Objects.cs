// Stand-in for the Unity engine: objects, game objects, components, transforms, cameras and the render
// stand-ins (renderers, meshes, materials), which only keep what is set on them.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        string objName = "";
        internal bool destroyed, destroyQueued;

        public string name
        {
            get { return this is Component c && c.go != null ? c.go.name : objName; }
            set { if (this is Component c && c.go != null) c.go.name = value; else objName = value ?? ""; }
        }

        // Unity destroys at the end of the frame; from then on the object compares equal to null.
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyQueued) return;
            obj.destroyQueued = true;
            PlayerHost.destroyQueue.Add(obj);
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the target alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { destroyed = true; }

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) && IsNull(b) || (object)a == (object)b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        void Attach(Component c) { c.go = this; components.Add(c); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            if (c is MonoBehaviour mb) PlayerHost.Register(mb);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            return null;
        }

        public bool activeSelf => active;
        /// <summary>
        /// Only stores the flag here; in Unity, activating or deactivating a game object also calls
        /// OnEnable or OnDisable on its enabled scripts.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        internal bool ActiveInHierarchy
        {
            get { for (Transform t = transform; t != null; t = t.parent) if (!t.go.active) return false; return true; }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            base.DestroyNow();
            foreach (Transform child in transform.children.ToArray()) child.go.DestroyNow();
            transform.SetParent(null, true);
            foreach (Component c in components) c.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public T GetComponent<T>() where T : class => go?.GetComponent<T>();

        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (go != null && !go.destroyed && !(this is Transform)) go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub; in Unity, changing enabled on a script calls its OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal PlayerHost.Messages msgs;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerHost.StartCoroutine(this, routine);
    }

    // Local position, rotation and scale under a parent; world values are worked out through the parents.
    public class Transform : Component
    {
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        internal Matrix4x4 LocalToWorld
            => parent == null ? Matrix4x4.TRS(localPos, localRot, localScl) : parent.LocalToWorld * Matrix4x4.TRS(localPos, localRot, localScl);

        public Vector3 position
        {
            get { return parent == null ? localPos : parent.LocalToWorld.MultiplyPoint(localPos); }
            set { localPos = parent == null ? value : parent.LocalToWorld.inverse.MultiplyPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRot : parent.rotation * localRot; }
            set { localRot = parent == null ? value : parent.rotation.Inverse() * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in PlayerHost.cameras)
                    if (c != null && c.enabled && c.go.tag == "MainCamera" && c.go.ActiveInHierarchy) return c;
                return null;
            }
        }

        public Camera() { PlayerHost.cameras.Add(this); }

        // A perspective projection onto the Screen.width x Screen.height screen, y up, z the depth in world units.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Transform t = transform;
            Vector3 v = t.rotation.Inverse() * (p - t.position);
            float k = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f), aspect = Screen.width / (float)Screen.height;
            float nx = v.x / (v.z * k * aspect), ny = v.y / (v.z * k);
            return new Vector3((nx + 1f) / 2f * Screen.width, (ny + 1f) / 2f * Screen.height, v.z);
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = Color.gray;
        public static float fogDensity = 0.01f;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        internal MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { mats = value == null ? new Material[0] : new[] { value }; }
        }

        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = value == null ? new Material[0] : (Material[])value.Clone(); } }

        /// <summary>
        /// Gives the shared material itself in this stub, so changes reach every renderer that
        /// shares it; Unity's Renderer.material makes and returns a per-renderer copy on first
        /// access.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;

        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, Math.Max(0, value)); } }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i];
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;

        /// <summary>
        /// Returns the shared mesh itself, creating one only when none is set; Unity's
        /// MeshFilter.mesh duplicates the shared mesh on first access so edits stay on this filter.
        /// </summary>
        public Mesh mesh { get { return sharedMesh ?? (sharedMesh = new Mesh()); } set { sharedMesh = value; } }
    }

    public sealed class Mesh : Object
    {
        internal readonly List<Vector3> vertices = new List<Vector3>();
        internal readonly List<Vector2> uv = new List<Vector2>();
        internal readonly List<Color32> colors = new List<Color32>();
        internal readonly List<List<int>> triangles = new List<List<int>> { new List<int>() };
        internal Vector3 boundsMin, boundsMax;

        public IndexFormat indexFormat = IndexFormat.UInt16;

        public int subMeshCount
        {
            get { return triangles.Count; }
            set { while (triangles.Count < value) triangles.Add(new List<int>()); if (value >= 0 && value < triangles.Count) triangles.RemoveRange(value, triangles.Count - value); }
        }

        public void Clear()
        {
            vertices.Clear(); uv.Clear(); colors.Clear();
            foreach (List<int> t in triangles) t.Clear();
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            if (indexFormat == IndexFormat.UInt16 && inVertices.Count > 65535)
            {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with a 16-bit index format.");
                return;
            }
            vertices.Clear();
            vertices.AddRange(inVertices);
        }
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped in this stub, while Unity stores
        /// UVs for channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) { uv.Clear(); uv.AddRange(uvs); } }
        public void SetColors(List<Color32> inColors) { colors.Clear(); colors.AddRange(inColors); }

        public void SetTriangles(List<int> tris, int submesh)
        {
            if (submesh < 0 || submesh >= triangles.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            foreach (int i in tris)
                if (i < 0 || i >= vertices.Count) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            triangles[submesh].Clear();
            triangles[submesh].AddRange(tris);
        }

        public void RecalculateBounds()
        {
            boundsMin = boundsMax = vertices.Count > 0 ? vertices[0] : Vector3.zero;
            foreach (Vector3 v in vertices) { boundsMin = Vector3.Min(boundsMin, v); boundsMax = Vector3.Max(boundsMax, v); }
        }
    }

    public sealed class Shader : Object
    {
        // There are no shader assets: every name is found.
        public static Shader Find(string name) => new Shader { name = name };
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public int renderQueue = -1;

        public Material(Shader shader) { name = shader?.name ?? ""; }

        public Texture mainTexture { get { return props.TryGetValue("_MainTex", out object t) ? (Texture)t : null; } set { props["_MainTex"] = value; } }
        public Color color { get { return props.TryGetValue("_Color", out object c) ? (Color)c : Color.white; } set { props["_Color"] = value; } }

        public void SetFloat(string prop, float value) { props[prop] = value; }
        public void SetColor(string prop, Color value) { props[prop] = value; }
        public void SetTexture(string prop, Texture value) { props[prop] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public void SetColor(string prop, Color value) { props[prop] = value; }
        public void SetVectorArray(string prop, Vector4[] values) { props[prop] = (Vector4[])values.Clone(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
