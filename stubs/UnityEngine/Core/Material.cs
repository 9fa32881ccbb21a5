// Stand-in for UnityEngine (CoreModule): Material, Shader and textures; they remember what was set.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep every colour, float, texture, scale and keyword set on them in dictionaries
    /// and copy all of them when cloned. Nothing is read from the shader. Shader.Find hands out one
    /// cached Shader per name and makes a new one if the cached one was destroyed.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private readonly List<string> keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
            keywords = new List<string>(source.keywords);
            doubleSidedGI = source.doubleSidedGI;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }

        public bool doubleSidedGI { get; set; }

        public int renderQueue { get; set; } = 2000;

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set
            {
                keywords.Clear();
                keywords.AddRange(value ?? new string[0]);
            }
        }

        // "_Color" is the main colour.
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // A property exists when a value was set on this material.
        public bool HasProperty(string name)
        {
            // Unity answers from the properties the shader declares, so a property the shader has
            // but no code has set counts as missing here.
            return colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name)
                || scales.ContainsKey(name);
        }

        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out Vector2 s) ? s : Vector2.one;

        public void SetTextureScale(string name, Vector2 value)
        {
            scales[name] = value;
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        internal override Object CloneSelf() => new Material(this);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // One shader per name, made on first use.
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Any name gets a shader here, where Unity's Shader.Find returns null for a shader it
            // cannot find.
            if (!byName.TryGetValue(name, out Shader s) || !Alive(s))
            {
                s = new Shader();
                s.name = name;
                byName[name] = s;
            }
            return s;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        internal Texture2D()
        {
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!Alive(white))
                {
                    white = new Texture2D();
                    white.name = "UnityWhite";
                }
                return white;
            }
        }
    }
}
