// Stand-in for UnityEngine.Material and MaterialPropertyBlock (Unity is not available here): the
// material's properties, keywords, passes and tags are kept as data; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    public class Material : Object
    {
        Shader m_Shader;
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();
        internal Dictionary<int, Vector2> m_Offsets = new Dictionary<int, Vector2>();
        internal Dictionary<int, Vector2> m_Scales = new Dictionary<int, Vector2>();
        internal HashSet<string> m_Keywords = new HashSet<string>();
        internal HashSet<string> m_DisabledPasses = new HashSet<string>();
        internal Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        int m_RenderQueue = -1;

        Material()
        {
        }

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Material(Material source)
        {
            CopyPropertiesFromMaterial(source);
            m_Shader = source.m_Shader;
            name = source.name;
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public int renderQueue
        {
            // When no queue was set, this stub reports a fixed 2000, unlike Unity, which falls
            // back to the render queue of the material's shader.
            get => m_RenderQueue >= 0 ? m_RenderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public bool doubleSidedGI { get; set; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>
        /// Always 1 in this stub, unlike Unity, where the count comes from the shader's passes;
        /// GetPassName likewise knows only pass 0 and gives an empty name for any other.
        /// </summary>
        public int passCount => 1;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Offsets = new Dictionary<int, Vector2>(mat.m_Offsets);
            m_Scales = new Dictionary<int, Vector2>(mat.m_Scales);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
            m_DisabledPasses = new HashSet<string>(mat.m_DisabledPasses);
            m_Tags = new Dictionary<string, string>(mat.m_Tags);
            m_RenderQueue = mat.m_RenderQueue;
        }

        internal override Object CloneAsset()
        {
            var copy = new Material(this);
            copy.enableInstancing = enableInstancing;
            copy.doubleSidedGI = doubleSidedGI;
            copy.globalIlluminationFlags = globalIlluminationFlags;
            return copy;
        }

        #region properties

        void Set(int id, object value, ShaderPropertyType type)
        {
            m_Values[id] = value;
            // Setting a property also adds it to the shared shader's property list in this stub,
            // whereas in Unity a material cannot add properties to its shader; so after one
            // material sets a name, Has and GetPropertyNames report it for every material using
            // the same shader.
            m_Shader?.Declare(Shader.IdToName(id), type);
        }

        T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        /// <summary>True when the shader declares the property as one of these kinds (here a shader declares what its materials set).</summary>
        bool Has(int id, params ShaderPropertyType[] types)
        {
            if (m_Shader != null)
            {
                string n = Shader.IdToName(id);
                for (int i = 0; i < m_Shader.GetPropertyCount(); i++)
                {
                    if (m_Shader.GetPropertyName(i) == n && types.Contains(m_Shader.GetPropertyType(i)))
                        return true;
                }
            }

            return false;
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value, ShaderPropertyType.Color);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is Vector4 v4 ? (Color)v4 : Get(nameID, Color.white);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => Has(nameID, ShaderPropertyType.Color, ShaderPropertyType.Vector);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value, ShaderPropertyType.Vector);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is Color c ? (Vector4)c : Get(nameID, Vector4.zero);
        public bool HasVector(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => Has(nameID, ShaderPropertyType.Vector, ShaderPropertyType.Color);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value, ShaderPropertyType.Float);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is int i ? i : Get(nameID, 0f);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => Has(nameID, ShaderPropertyType.Float, ShaderPropertyType.Range);

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => Set(nameID, value, ShaderPropertyType.Int);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public int GetInt(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is float f ? (int)f : Get(nameID, 0);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInteger(string name) => Get(Shader.PropertyToID(name), 0);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value, ShaderPropertyType.Texture);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => Has(nameID, ShaderPropertyType.Texture);

        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureOffset(string name) => m_Offsets.TryGetValue(Shader.PropertyToID(name), out Vector2 v) ? v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => m_Scales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => m_Scales.TryGetValue(Shader.PropertyToID(name), out Vector2 v) ? v : Vector2.one;

        public string[] GetTexturePropertyNames() => GetPropertyNames(MaterialPropertyType.Texture);

        public int[] GetTexturePropertyNameIDs() => GetTexturePropertyNames().Select(Shader.PropertyToID).ToArray();

        public string[] GetPropertyNames(MaterialPropertyType type)
        {
            if (m_Shader == null)
                return new string[0];
            var names = new List<string>();
            for (int i = 0; i < m_Shader.GetPropertyCount(); i++)
            {
                ShaderPropertyType t = m_Shader.GetPropertyType(i);
                MaterialPropertyType kind = t switch
                {
                    ShaderPropertyType.Color or ShaderPropertyType.Vector => MaterialPropertyType.Vector,
                    ShaderPropertyType.Texture => MaterialPropertyType.Texture,
                    ShaderPropertyType.Int => MaterialPropertyType.Int,
                    _ => MaterialPropertyType.Float
                };
                if (kind == type)
                    names.Add(m_Shader.GetPropertyName(i));
            }

            return names.ToArray();
        }

        #endregion

        #region keywords, passes, tags

        public void EnableKeyword(string keyword)
        {
            m_Keywords.Add(keyword);
            // Enabling or disabling a keyword also adds it to the shader's keyword space in this
            // stub, while in Unity that space holds only the keywords the shader itself declares.
            m_Shader?.m_KeywordSpace.Declare(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            m_Keywords.Remove(keyword);
            m_Shader?.m_KeywordSpace.Declare(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void EnableKeyword(in LocalKeyword keyword) => EnableKeyword(keyword.name);

        public void DisableKeyword(in LocalKeyword keyword) => DisableKeyword(keyword.name);

        public bool IsKeywordEnabled(in LocalKeyword keyword) => IsKeywordEnabled(keyword.name);

        public void SetKeyword(in LocalKeyword keyword, bool value)
        {
            if (value)
                EnableKeyword(keyword.name);
            else
                DisableKeyword(keyword.name);
        }

        public string GetPassName(int pass) => pass == 0 ? "ForwardLit" : "";

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
                m_DisabledPasses.Remove(passName);
            else
                m_DisabledPasses.Add(passName);
        }

        public bool GetShaderPassEnabled(string passName) => !m_DisabledPasses.Contains(passName);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");

        /// <summary>
        /// searchFallbacks is ignored and only override tags are consulted, unlike Unity, which
        /// also reads the tags the shader declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) =>
            m_Tags.TryGetValue(tag, out string v) ? v : defaultValue;

        #endregion
    }

    /// <summary>Per-renderer property overrides, kept as data.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is Color c ? c : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            foreach (var pair in other.m_Values)
                m_Values[pair.Key] = pair.Value;
        }
    }
}
