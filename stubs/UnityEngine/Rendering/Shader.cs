// Stand-in for UnityEngine.Shader and UnityEngine.Rendering.LocalKeyword/LocalKeywordSpace (Unity is
// not available here): a named shader that records the properties and keywords its materials use;
// nothing is compiled.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        internal readonly List<(string name, ShaderPropertyType type)> m_Properties = new List<(string, ShaderPropertyType)>();
        internal readonly LocalKeywordSpace m_KeywordSpace;

        Shader()
        {
            m_KeywordSpace = new LocalKeywordSpace(this);
        }

        /// <summary>No shader is compiled here: every name finds a shader of that name, the same one each time.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            lock (s_Found)
            {
                if (!s_Found.TryGetValue(name, out Shader shader) || !shader)
                    s_Found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name ?? "", out int id))
                {
                    id = s_Names.Count;
                    s_Names.Add(name ?? "");
                    s_Ids[name ?? ""] = id;
                }

                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_Ids)
                return id >= 0 && id < s_Names.Count ? s_Names[id] : "";
        }

        public LocalKeywordSpace keywordSpace => m_KeywordSpace;

        public int GetPropertyCount() => m_Properties.Count;

        public string GetPropertyName(int index) => m_Properties[index].name;

        public ShaderPropertyType GetPropertyType(int index) => m_Properties[index].type;

        internal void Declare(string propertyName, ShaderPropertyType type)
        {
            if (!m_Properties.Any(p => p.name == propertyName))
                m_Properties.Add((propertyName, type));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    public enum MaterialPropertyType { Float, Int, Vector, Matrix, Texture, ConstantBuffer, ComputeBuffer }

    /// <summary>The keywords a shader declares; here, the ones its materials have named.</summary>
    public readonly struct LocalKeywordSpace
    {
        readonly Shader m_Shader;
        readonly List<string> m_Names;

        internal LocalKeywordSpace(Shader shader)
        {
            m_Shader = shader;
            m_Names = new List<string>();
        }

        public LocalKeyword[] keywords
        {
            get
            {
                Shader shader = m_Shader;
                return m_Names?.Select(n => new LocalKeyword(shader, n)).ToArray() ?? new LocalKeyword[0];
            }
        }

        public LocalKeyword FindKeyword(string name) => new LocalKeyword(m_Shader, name);

        internal void Declare(string name)
        {
            if (m_Names != null && !m_Names.Contains(name))
                m_Names.Add(name);
        }
    }

    public readonly struct LocalKeyword
    {
        readonly string m_Name;

        /// <summary>
        /// Any non-null name is accepted and added to the shader's keyword space in this stub, so
        /// isValid and FindKeyword never report a missing keyword. In Unity, a keyword the shader
        /// does not declare gives an invalid LocalKeyword.
        /// </summary>
        public LocalKeyword(Shader shader, string name)
        {
            m_Name = name;
            if (shader != null && name != null)
                shader.m_KeywordSpace.Declare(name);
        }

        public string name => m_Name;

        public bool isValid => m_Name != null;

        public override string ToString() => m_Name;
    }
}
