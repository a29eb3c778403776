// Stand-in for the Unity engine, which no registry serves: plain managed objects with the members
// the plug-in, the example and the tests call. There is no renderer; meshes, materials and textures
// only hold their values.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        /// <summary>
        /// The object counts as destroyed at once here, while Unity defers Destroy to the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is not null) obj.destroyed = true; }
        /// <summary>A deep copy of the object and its children, sharing meshes and materials.</summary>
        public static GameObject Instantiate(GameObject original) => original.Copy(original.name + "(Clone)");
        internal Object Clone() { var copy = (Object)MemberwiseClone(); copy.id = ++lastId; return copy; }
        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored; this stub has no active state, so every child is searched.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        internal GameObject Copy(string copyName)
        {
            var copy = new GameObject(copyName);
            foreach (var c in components.Where(c => c is not Transform)) { var k = (Component)c.Clone(); k.gameObject = copy; copy.components.Add(k); }
            foreach (var child in transform.children) child.gameObject.Copy(child.gameObject.name).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parent;
        public void SetParent(Transform newParent) { parent?.children.Remove(this); parent = newParent; parent?.children.Add(this); }
    }

    public class MonoBehaviour : Component { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public sealed class MeshRenderer : Component
    {
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) { min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z)); max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z)); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>Dropping the CPU copy leaves only the bounds readable.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) { vertices = normals = null; uv = null; triangles = null; } }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new();
        /// <summary>
        /// A name never seen yields a new shader here, while Unity's Shader.Find gives null for a
        /// shader it can't find.
        /// </summary>
        public static Shader Find(string name) => loaded.TryGetValue(name, out var s) ? s : loaded[name] = new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values;
        readonly HashSet<string> keywords;
        readonly Dictionary<string, string> tags;
        public Material(Shader shader) { this.shader = shader; values = new(); keywords = new(); tags = new(); }
        public Material(Material source) { shader = source.shader; values = new(source.values); keywords = new(source.keywords); tags = new(source.tags); renderQueue = source.renderQueue; name = source.name; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// True only once a value has been set here; Unity also reports every property the shader
        /// declares.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// searchFallbacks is ignored and only override tags are seen; Unity also reads the
        /// shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out var v) ? v : "";
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mip chain are ignored, and the texture holds no pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG and takes its size; false when the data is no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the decoded size is kept, and markNonReadable is ignored; Unity also replaces
            // the texture's pixels and format.
            try { var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); tex.width = image.Width; tex.height = image.Height; return true; }
            catch (Exception) { return false; }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    public struct Quaternion { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { AlphaTest = 2450 }
}
