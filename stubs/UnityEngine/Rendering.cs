// Stand-in for the Unity engine's rendering types (Shader, Material, Renderer, MeshRenderer,
// Texture, Sprite). No renderer: a shader is a name with declared properties, and a material keeps
// a value per declared property, as the plug-in's shader repair reads and writes them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Shader has no public constructor. Here a test makes one from a name alone, with no
    /// properties until AddProperty declares them.
    /// </summary>
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        AnyEmissive = 3,
        EmissiveIsBlack = 4
    }

    public class Texture : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    /// <summary>Made by the host or by a bundle; Shader.Find finds a live one by name.</summary>
    public sealed class Shader : Object
    {
        private readonly List<string> m_propertyNames = new List<string>();
        private readonly List<ShaderPropertyType> m_propertyTypes = new List<ShaderPropertyType>();
        private readonly List<Vector4> m_defaults = new List<Vector4>();

        public Shader(string name) { this.name = name; }

        /// <summary>
        /// In Unity these three are read-only and come from the compiled shader. Here they are
        /// settable, and start at fixed values: one pass, supported, and queue 2000.
        /// </summary>
        public int passCount { get; set; } = 1;
        public bool isSupported { get; set; } = true;
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Unity has no way to add a property to a shader. This stub method is the only way one
        /// gets declared, and Material's shader setter reads the default given here.
        /// </summary>
        public void AddProperty(string propertyName, ShaderPropertyType type, Vector4 defaultValue)
        {
            m_propertyNames.Add(propertyName);
            m_propertyTypes.Add(type);
            m_defaults.Add(defaultValue);
        }

        public int GetPropertyCount() { return m_propertyNames.Count; }
        public string GetPropertyName(int index) { return m_propertyNames[index]; }
        public ShaderPropertyType GetPropertyType(int index) { return m_propertyTypes[index]; }

        internal int FindProperty(string propertyName) { return m_propertyNames.IndexOf(propertyName); }
        internal Vector4 GetDefault(int index) { return m_defaults[index]; }

        public static Shader Find(string name)
        {
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>()) if (shader.name == name) return shader;
            return null;
        }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<string, Vector4> m_values = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        private readonly Dictionary<string, Vector4> m_textureScaleOffset = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        private readonly List<string> m_keywords = new List<string>();
        private int m_renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool doubleSidedGI { get; set; }

        /// <summary>A new shader keeps the values of the properties it also declares; the rest take its defaults.</summary>
        public Shader shader
        {
            get { return m_shader; }
            set
            {
                m_shader = value;
                foreach (string key in new List<string>(m_values.Keys)) if (!HasProperty(key)) m_values.Remove(key);
                foreach (string key in new List<string>(m_textures.Keys)) if (!HasProperty(key)) m_textures.Remove(key);
                if (value == null) return;
                for (int i = 0; i < value.GetPropertyCount(); i++)
                {
                    string property = value.GetPropertyName(i);
                    if (value.GetPropertyType(i) == ShaderPropertyType.Texture)
                    {
                        if (!m_textureScaleOffset.ContainsKey(property)) m_textureScaleOffset[property] = new Vector4(1f, 1f, 0f, 0f);
                    }
                    else if (!m_values.ContainsKey(property)) m_values[property] = value.GetDefault(i);
                }
            }
        }

        /// <summary>-1 means the shader's queue, which is then what reads back.</summary>
        public int renderQueue
        {
            get { return m_renderQueue == -1 && m_shader != null ? m_shader.renderQueue : m_renderQueue; }
            set { m_renderQueue = value; }
        }

        public string[] shaderKeywords
        {
            get { return m_keywords.ToArray(); }
            set { m_keywords.Clear(); if (value != null) m_keywords.AddRange(value); }
        }

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }

        public bool HasProperty(string propertyName) { return m_shader != null && m_shader.FindProperty(propertyName) >= 0; }

        public float GetFloat(string propertyName) { return GetValue(propertyName).x; }
        public void SetFloat(string propertyName, float value) { m_values[propertyName] = new Vector4(value, 0f, 0f, 0f); }
        public Color GetColor(string propertyName) { return GetValue(propertyName); }
        public void SetColor(string propertyName, Color value) { m_values[propertyName] = value; }
        public Vector4 GetVector(string propertyName) { return GetValue(propertyName); }
        public void SetVector(string propertyName, Vector4 value) { m_values[propertyName] = value; }

        public Texture GetTexture(string propertyName) { return m_textures.TryGetValue(propertyName, out Texture texture) ? texture : null; }
        public void SetTexture(string propertyName, Texture value) { m_textures[propertyName] = value; }

        public Vector2 GetTextureScale(string propertyName) { Vector4 st = GetScaleOffset(propertyName); return new Vector2(st.x, st.y); }
        public void SetTextureScale(string propertyName, Vector2 value) { Vector4 st = GetScaleOffset(propertyName); m_textureScaleOffset[propertyName] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureOffset(string propertyName) { Vector4 st = GetScaleOffset(propertyName); return new Vector2(st.z, st.w); }
        public void SetTextureOffset(string propertyName, Vector2 value) { Vector4 st = GetScaleOffset(propertyName); m_textureScaleOffset[propertyName] = new Vector4(st.x, st.y, value.x, value.y); }

        private Vector4 GetValue(string propertyName) { return m_values.TryGetValue(propertyName, out Vector4 value) ? value : default(Vector4); }
        private Vector4 GetScaleOffset(string propertyName) { return m_textureScaleOffset.TryGetValue(propertyName, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f); }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_materials = new Material[0];

        public Material[] sharedMaterials
        {
            // Unity returns a copy of the array, so changing an entry has no effect until the
            // array is assigned back. This stub returns the stored array itself, so writing into
            // it changes the renderer at once.
            get { return m_materials; }
            set { m_materials = value ?? new Material[0]; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int
    }
}
