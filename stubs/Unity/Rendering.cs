// Stand-in for Unity's cameras, renderers, meshes, materials, shaders, textures and audio: plain replacement
// written from the plug-in's calls, not Unity's code. Nothing is drawn: a camera projects points as a perspective
// camera would, and the rest is data the plug-in reads and writes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : pixelWidth / (float)pixelHeight;

        // Viewport: (0,0) bottom left to (1,1) top right; z is the distance along the view direction.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            return new Vector3(0.5f + local.x / (local.z * tan * aspect) * 0.5f, 0.5f + local.y / (local.z * tan) * 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((position.x - 0.5f) * 2f * position.z * tan * aspect, (position.y - 0.5f) * 2f * position.z * tan, position.z);
            return transform.position + transform.rotation * local;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        public int depth;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }
    }

    public sealed class Shader : Object
    {
        // The built-in shaders the plug-in and the game stand-ins ask for, with their properties.
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "UI/Default", new[] { "_Color", "_MainTex" } },
            { "Hidden/Internal-Colored", new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" } },
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] properties;

        public static Shader Find(string name)
        {
            // Only the four names in BuiltIn are found, where Unity finds any shader included in
            // the build; HasProperty reports only the property list given here.
            if (!BuiltIn.TryGetValue(name, out var properties)) return null;
            if (!Loaded.TryGetValue(name, out var shader) || shader == null)
                Loaded[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, int> _ints = new Dictionary<string, int>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _ints = new Dictionary<string, int>(source._ints);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : Color.white;
        public void SetInt(string property, int value) => _ints[property] = value;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] _materials = new Material[0];

        // Both return a copy of the array: edits count once it is assigned back.
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>
        /// Unity's materials getter gives this renderer its own instantiated copies of the
        /// materials; here it returns the same Material objects as sharedMaterials, so editing one
        /// changes every renderer that shares it.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
    }

    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        // The clips played, oldest first.
        public readonly List<AudioClip> playedClips = new List<AudioClip>();

        /// <summary>
        /// Nothing is played: the clip is only appended to playedClips, a list that Unity's
        /// AudioSource does not have.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => playedClips.Add(clip);
    }
}
