/*
 * Turns a Material into plain serializable data and rebuilds a new Material from it. The
 * constructor reads the render settings, every local keyword of the shader, each pass's enabled
 * state and the known tags. It also sorts each shader property by type into typed name-value
 * lists. ToMaterial finds the shader by name, creates a fresh material and replays those lists.
 * Texture entries hold the texture object only in memory, since it is excluded from JSON, so after
 * a JSON round trip only their names, offsets and scales survive.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Utilities.UI.Data
{
    [Serializable]
    public class MaterialSettings
    {
        public string name;
        public string shaderName;
        public int renderQueue;
        public bool doubleSidedGI;
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        
        [Inline]
        public List<Property<bool>> keywords = new List<Property<bool>>();
        
        [Inline]
        public List<Property<bool>> passes = new List<Property<bool>>();
        
        /// <summary>
        /// Tags are read only by name, so only the names listed here are captured; any other
        /// override tag is not saved.
        /// </summary>
        private static readonly IReadOnlyList<string> KnownTags = new List<string> { "RenderType" }.AsReadOnly();

        [Inline]
        public List<Property<string>> tags = new List<Property<string>>();
        [Inline]
        public List<Property<int>> intProperties = new List<Property<int>>();
        [Inline]
        public List<Property<float>> floatProperties = new List<Property<float>>();
        [Inline]
        public List<Property<Color>> colorProperties = new List<Property<Color>>();
        [Inline]
        public List<Property<Vector4>> vectorProperties = new List<Property<Vector4>>();
        [Inline]
        public List<TextureData> textures = new List<TextureData>();

        /// <summary>
        /// A name-value pair; Deconstruct lets ToMaterial unpack entries as (name, value) in its
        /// foreach loops.
        /// </summary>
        [Serializable]
        public struct Property<T>
        {
            public string name;
            public T value;

            public Property(string name, T value)
            {
                this.name = name;
                this.value = value;
            }

            public void Deconstruct(out string s, out T b)
            {
                s = this.name;
                b = this.value;
            }
        }

        /// <summary>
        /// assetName keeps the texture's name so the texture can be loaded again later, as
        /// ParticleSystemSettings.LoadWithAssets does; asset is set only when the data comes
        /// straight from a Material.
        /// </summary>
        [Serializable]
        public struct TextureData
        {
            public string propertyName;
            public string assetName;
            public Vector2 offset;
            public Vector2 scale;
            [JsonIgnore] public Texture asset;
        }

        /// <summary>
        /// Leaves every list empty and every name null until the fields are filled in.
        /// </summary>
        public MaterialSettings()
        {
        
        }
        
        public MaterialSettings(Material mat)
        {
            //reset data
            keywords = new List<Property<bool>>();
            passes = new List<Property<bool>>();
            tags = new List<Property<string>>();
            intProperties = new List<Property<int>>();
            floatProperties = new List<Property<float>>();
            colorProperties = new List<Property<Color>>();
            vectorProperties = new List<Property<Vector4>>();
            textures = new List<TextureData>();
            
            name = mat.name;
            shaderName = mat.shader.name;
            renderQueue = mat.renderQueue;
            doubleSidedGI = mat.doubleSidedGI;
            enableInstancing = mat.enableInstancing;
            globalIlluminationFlags = mat.globalIlluminationFlags;
            // Records every keyword declared by the shader, enabled or not, so ToMaterial can
            // switch each one explicitly on or off.
            foreach (var localKeyword in mat.shader.keywordSpace.keywords)
            {
                keywords.Add(new Property<bool>(localKeyword.name, mat.IsKeywordEnabled(localKeyword)));
            }
            
            for (int i = 0; i < mat.passCount; i++)
            {
                var name = mat.GetPassName(i);
                passes.Add(new Property<bool>(name, mat.GetShaderPassEnabled(name)));
            }
            foreach (var tag in KnownTags)
            {
                // The false argument means only this material's shader is searched, not fallback
                // shaders; a result equal to the default is treated as an absent tag and not
                // stored.
                var str = mat.GetTag(tag, false, "");
                if (!str.Equals("")) tags.Add(new Property<string>(tag, str));
            }
            // Each shader property goes to the list matching its type. Range values are stored
            // with Float values, so ToMaterial sets both through SetFloat and the two cannot be
            // told apart afterwards.
            for (int i = 0; i < mat.shader.GetPropertyCount(); i++)
            {
                var type = mat.shader.GetPropertyType(i);
                var prop = mat.shader.GetPropertyName(i);
                switch (type)
                {
                    case ShaderPropertyType.Color:
                        colorProperties.Add(new Property<Color>(prop, mat.GetColor(prop)));
                        break;
                    case ShaderPropertyType.Vector:
                        vectorProperties.Add(new Property<Vector4>(prop, mat.GetVector(prop)));
                        break;
                    case ShaderPropertyType.Float:
                        floatProperties.Add(new Property<float>(prop, mat.GetFloat(prop)));
                        break;
                    case ShaderPropertyType.Range:
                        floatProperties.Add(new Property<float>(prop, mat.GetFloat(prop)));
                        break;
                    case ShaderPropertyType.Texture:
                        var tex = mat.GetTexture(prop);
                        // This continue moves on to the next shader property, so a texture slot
                        // with nothing assigned is not recorded; ToMaterial then leaves it,
                        // including its offset and scale, at the new material's defaults.
                        if (!tex) continue;
                        var data = new TextureData {
                                propertyName = prop,
                                assetName = tex.name, 
                                offset = mat.GetTextureOffset(prop),
                                scale = mat.GetTextureScale(prop),
                                asset = tex
                            };
                        textures.Add(data);
                        break;
                    case ShaderPropertyType.Int:
                        intProperties.Add(new Property<int>(prop, mat.GetInteger(prop)));
                        break;
                    default:
                        // Any property type not listed above is logged and skipped; the remaining
                        // properties are still read.
                        LogUtility.LogError($"{type} {prop} is not valid.");
                        break;
                }
            }
        }
        
        /// <summary>
        /// Returns a new Material. If Shader.Find locates no shader with the stored name, for
        /// example one that is neither loaded nor included in the build, it logs an error and
        /// returns null instead.
        /// </summary>
        public Material ToMaterial()
        {
            var shader = Shader.Find(this.shaderName);
            if (!shader)
            {
                LogUtility.LogError($"Could not find shader {this.shaderName}");
                return null;
            }
            
            var mat = new Material(shader);
            mat.name = this.name;
            
            mat.renderQueue = this.renderQueue;
            mat.doubleSidedGI = this.doubleSidedGI;
            mat.enableInstancing = this.enableInstancing;
            mat.globalIlluminationFlags = this.globalIlluminationFlags;

            foreach (var (name, enabled) in keywords)
            {
                // Each keyword is looked up by name in the found shader's keyword space and set to
                // its saved state.
                var lk = new LocalKeyword(shader, name);
                mat.SetKeyword(lk, enabled);
            }

            foreach (var (name, enabled) in passes)
            {
                mat.SetShaderPassEnabled(name, enabled);
            }

            foreach (var (name, val) in tags)
            {
                mat.SetOverrideTag(name, val);
            }
            
            foreach (var (name, val) in intProperties)
            {
                mat.SetInteger(name, val);
            }
            
            foreach (var (name, val) in floatProperties)
            {
                mat.SetFloat(name, val);
            }
            
            foreach (var (name, val) in colorProperties)
            {
                mat.SetColor(name, val);
            }
            
            foreach (var (name, val) in vectorProperties)
            {
                mat.SetVector(name, val);
            }

            foreach (var texture in textures)
            {
                // asset is null after JSON deserialization, so in that case only the offset and
                // scale are set here and the texture itself must be assigned later.
                if(texture.asset)
                    mat.SetTexture(texture.propertyName, texture.asset);
                mat.SetTextureOffset(texture.propertyName, texture.offset);
                mat.SetTextureScale(texture.propertyName, texture.scale);
            }

            return mat;
        }
    }
}
