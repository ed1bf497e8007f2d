/*
 * Gives Unity code one place to read and write material properties across shaders that name the
 * same role differently, plus typed handles and per-shader tables for the URP Lit, SimpleLit and
 * Unlit shaders. The loose helpers try a fixed list of color names and one texture name, then fall
 * back to Unity's built-in main color and main texture. FloatProperty, ColorProperty,
 * VectorProperty and TextureProperty each turn a property name into a shader ID once, and the
 * nested URP classes hold static instances of them. Each URP class loads its template materials
 * from Resources/SparkMaterials on first use, takes the shader from one template and resolves that
 * shader's keywords, and its factory methods then copy a template. The two Print methods log C#
 * declarations, in the shape of these tables, for a given material.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

// ReSharper disable InconsistentNaming

namespace ValdeDor.Common.Utilities
{
	/// <summary>
	/// A static class, so the nested URP tables and their loaded templates are shared by every
	/// caller and are not tied to any one material.
	/// </summary>
	public static class MaterialUtils
	{
		/// <summary>
		/// Order decides which name wins: GetColor, SetColor and TryGetMainColorPropertyId each
		/// take the first name the material declares, so a material with both "_BaseColor" and
		/// "_Color" is read and written through "_BaseColor".
		/// </summary>
		private static readonly string[] _colorPropertyNames = { "diffuseFactor", "baseColorFactor", "_BaseColor", "_Color" };
		/// <summary>
		/// The one texture name checked before falling back to Material.mainTexture; unlike color,
		/// there is no list of alternatives.
		/// </summary>
		private const string _texturePropertyName = "baseColorTexture";
		/// <summary>
		/// Folder under a Resources folder from which the URP templates are loaded;
		/// LogMissingMaterial puts the same name in its error message, so the message matches the
		/// load path when this changes.
		/// </summary>
		private const string MaterialsDirectory = "SparkMaterials";

		/// <summary>
		/// A null material gives default(Color), all four channels zero; a real transparent black
		/// reads the same, so callers can't tell the two cases apart by the value alone.
		/// </summary>
		public static Color GetColor(Material material)
		{
			if (material == null)
			{
				return default;
			}

			// The first declared name wins even if a later one in the list also exists.
			foreach (var propertyName in _colorPropertyNames)
			{
				if (material.HasColor(propertyName))
				{
					return material.GetColor(propertyName);
				}
			}

			// Reached only when none of the four names is declared; Material.color is Unity's own
			// main color accessor.
			return material.color;
		}

		/// <summary>
		/// A non-null propertyName replaces every name in the list: each pass of the loop tests
		/// that same name, so it is written if the material declares it as a color, and otherwise
		/// the loop ends without a write and the color goes to Material.color. With propertyName
		/// null the lookup mirrors GetColor and writes the first declared name from the list.
		/// </summary>
		public static void SetColor(Material material, Color color, string propertyName = null)
		{
			if (material == null)
			{
				return;
			}

			foreach (var materialPropertyName in _colorPropertyNames)
			{
				// The ?? picks the caller's name when one is given, so the list itself is
				// consulted only when propertyName is null.
				if (material.HasColor(propertyName ?? materialPropertyName))
				{
					material.SetColor(propertyName ?? materialPropertyName, color);

					// Returning here stops after one write, so only one color property changes
					// even when the material declares several of the names.
					return;
				}
			}

			// With propertyName null, a color written here is read back by GetColor, since both
			// walk the same list in the same order and share this fallback.
			material.color = color;
		}

		/// <summary>
		/// Unlike GetColor there is no fallback to Material.color: a null material, or one
		/// declaring none of the four names, gives false and an ID of -1. The ID comes from
		/// Shader.PropertyToID, which maps a name to the same integer for every shader, so it can
		/// be cached and passed to Material.GetColor(int) or SetColor(int, Color).
		/// </summary>
		public static bool TryGetMainColorPropertyId(this Material material, out int mainColorPropertyId)
		{
			foreach (var propertyName in _colorPropertyNames)
			{
				// The null check sits inside the loop, so a null material never matches any name
				// and falls through to the false result.
				if (material != null && material.HasColor(propertyName))
				{
					mainColorPropertyId = Shader.PropertyToID(propertyName);

					return true;
				}
			}


			mainColorPropertyId = -1;

			return false;
		}

		/// <summary>
		/// Extension method, so it reads as material.GetTexture() with no arguments; a null
		/// material gives null.
		/// </summary>
		public static Texture GetTexture(this Material material)
		{
			if (material == null)
			{
				return null;
			}

			// HasTexture decides the slot, not whether the slot holds anything: a declared but
			// empty "baseColorTexture" gives null without trying mainTexture.
			return material.HasTexture(_texturePropertyName)
				? material.GetTexture(_texturePropertyName)
				: material.mainTexture;
		}

		/// <summary>
		/// A plain static method, unlike GetTexture, but it chooses its slot the same way, so for a
		/// non-null material a texture set here is the one GetTexture returns. Passing a null
		/// texture clears whichever slot is chosen.
		/// </summary>
		public static void SetTexture(Material material, Texture texture)
		{
			if (material == null)
			{
				return;
			}

			// The slot is chosen by whether the property is declared, not by its current content,
			// matching GetTexture.
			if (material.HasTexture(_texturePropertyName))
			{
				material.SetTexture(_texturePropertyName, texture);
			}
			else
			{
				material.mainTexture = texture;
			}
		}

		/// <summary>
		/// Logs one line of C# per property the material declares, grouped by MaterialPropertyType,
		/// in the form used by the URP tables below. The material must be non-null.
		/// </summary>
		public static void PrintProperties(Material material)
		{
			string output = "";

			// Enum.GetValues walks every member of MaterialPropertyType; a type with no properties
			// on this material simply adds no lines.
			foreach (MaterialPropertyType materialPropertyType in Enum.GetValues(typeof(MaterialPropertyType)))
			{
				string[] propertyNames = material.GetPropertyNames(materialPropertyType);
				foreach (var propertyName in propertyNames)
				{
					// The enum member name becomes the type prefix, and every underscore is
					// dropped from the field name while case is kept: a Float property "_Cutoff"
					// gives public static readonly FloatProperty Cutoff = new("_Cutoff"); and a
					// Texture property "unity_Lightmaps" gives the field name unityLightmaps.
					output += string.Format("public static readonly {0}Property {1} = new(\"{2}\");\n", materialPropertyType, propertyName.Replace("_", ""), propertyName);
				}
			}

			// All lines go out in one Debug.Log call, so the whole listing appears as a single
			// console entry.
			Debug.Log(output);
		}

		/// <summary>
		/// Logs one LocalKeyword declaration per keyword in the shader's keyword space, turning
		/// each upper-case keyword name into a Pascal-case field name. The material and its shader
		/// must both be present.
		/// </summary>
		public static void PrintKeywords(Material material)
		{
			string output = "";

			// Reads the keywords of the shader itself, so every keyword the shader declares is
			// listed, whether or not this material has it enabled.
			LocalKeyword[] keywords = material.shader.keywordSpace.keywords;

			foreach (LocalKeyword keyword in keywords)
			{
				var name = new StringBuilder(keyword.name);
				for (int i = 1; i < name.Length; i++)
				{
					// Underscores are never changed by this loop, so the test on the previous
					// character still finds them after earlier characters have been rewritten.
					if (name[i - 1] == '_')
					{
						name[i] = char.ToUpper(name[i]);
					}
					else
					{
						name[i] = char.ToLower(name[i]);
					}
				}

				// Underscores are removed only after casing, since the casing step needs them as
				// word markers: "_MAIN_LIGHT_SHADOWS" becomes "_Main_Light_Shadows" and then
				// "MainLightShadows", the leading underscore keeping the next letter upper-case,
				// and "FOG_EXP2" ends as "FogExp2".
				name.Replace("_", "");

				// The original keyword name, not the converted one, goes into the FindKeyword
				// string, since the lookup needs the exact name the shader uses.
				output += string.Format("LocalKeyword {0} = Shader.keywordSpace.FindKeyword(\"{1}\");\n", name, keyword.name);
			}

			Debug.Log(output);
		}

		/// <summary>
		/// Shared by all three URP static constructors; the path in the message is built from
		/// MaterialsDirectory, the same folder the Resources.Load calls use.
		/// </summary>
		private static void LogMissingMaterial(string materialName)
		{
			LogUtility.LogError($"Could not find Material '{materialName}' in Resources/{MaterialsDirectory}/");
		}

		/// <summary>
		/// Caches a shader property ID so that Get, Set and Has pass an int rather than a string
		/// name on every use. The ID depends only on the name, so one instance works on any
		/// material whose shader declares that name; the calls go straight to Material without a
		/// null check.
		/// </summary>
		public readonly struct FloatProperty
		{
			/// <summary>
			/// Set only by the constructor; a default(FloatProperty) holds 0 without any name
			/// lookup.
			/// </summary>
			public readonly int Id;

			/// <summary>
			/// Shader.PropertyToID gives the same ID for the same name on every call, so two
			/// handles built from one name are interchangeable.
			/// </summary>
			public FloatProperty(string propertyName)
			{
				Id = Shader.PropertyToID(propertyName);
			}

			public float Get(Material material)
			{
				return material.GetFloat(Id);
			}

			public void Set(Material material, float value)
			{
				material.SetFloat(Id, value);
			}

			/// <summary>
			/// Lets callers test a material before Get or Set, the pattern CopyTexturesAndColorTo
			/// below follows.
			/// </summary>
			public bool Has(Material material)
			{
				return material.HasFloat(Id);
			}
		}

		/// <summary>
		/// Same ID-caching pattern as FloatProperty, for color properties read and written through
		/// Material.GetColor and SetColor.
		/// </summary>
		public readonly struct ColorProperty
		{
			public readonly int Id;

			public ColorProperty(string propertyName)
			{
				Id = Shader.PropertyToID(propertyName);
			}

			public Color Get(Material material)
			{
				return material.GetColor(Id);
			}

			public void Set(Material material, Color value)
			{
				material.SetColor(Id, value);
			}

			public bool Has(Material material)
			{
				return material.HasColor(Id);
			}
		}

		/// <summary>
		/// Same pattern for Vector4 properties; TextureProperty also uses it for the vectors Unity
		/// pairs with a texture.
		/// </summary>
		public readonly struct VectorProperty
		{
			public readonly int Id;

			public VectorProperty(string propertyName)
			{
				Id = Shader.PropertyToID(propertyName);
			}

			public Vector4 Get(Material material)
			{
				return material.GetVector(Id);
			}

			public void Set(Material material, Vector4 value)
			{
				material.SetVector(Id, value);
			}

			public bool Has(Material material)
			{
				return material.HasVector(Id);
			}
		}

		/// <summary>
		/// Wraps a texture property together with the three vector properties Unity links to a
		/// texture by name suffix, all resolved in one constructor call.
		/// </summary>
		public readonly struct TextureProperty
		{
			public readonly int Id;
			/// <summary>
			/// By Unity's naming convention, "_ST" holds tiling in x and y and offset in z and w.
			/// </summary>
			public readonly VectorProperty ST;
			public readonly VectorProperty HDR;
			/// <summary>
			/// By Unity's naming convention, "_TexelSize" holds 1/width, 1/height, width and height
			/// of the texture.
			/// </summary>
			public readonly VectorProperty TexelSize;

			public TextureProperty(string propertyName)
			{
				Id = Shader.PropertyToID(propertyName);
				// Suffixes are appended to the name as given, so "_BaseMap" yields "_BaseMap_ST",
				// "_BaseMap_HDR" and "_BaseMap_TexelSize"; the IDs are computed whether or not the
				// shader declares these vectors.
				ST = new VectorProperty(propertyName + "_ST");
				HDR = new VectorProperty(propertyName + "_HDR");
				TexelSize = new VectorProperty(propertyName + "_TexelSize");
			}

			public Texture Get(Material material)
			{
				return material.GetTexture(Id);
			}

			public void Set(Material material, Texture value)
			{
				material.SetTexture(Id, value);
			}

			public bool Has(Material material)
			{
				return material.HasTexture(Id);
			}
		}

		/// <summary>
		/// One static class per Universal Render Pipeline shader; each has its own static
		/// constructor, so touching Unlit does not load the Lit templates.
		/// </summary>
		public static class URP
		{
			/// <summary>
			/// Four templates: the Metallic and Specular workflows, each in an opaque and a
			/// transparent form, all loaded from Resources.
			/// </summary>
			public static class Lit
			{
				private const string MetallicOpaqueName = "Lit_Metallic_Opaque";
				private const string MetallicTransparentName = "Lit_Metallic_Transparent";
				private const string SpecularOpaqueName = "Lit_Specular_Opaque";
				private const string SpecularTransparentName = "Lit_Specular_Transparent";

				/// <summary>
				/// Read only by the factory methods below; each is null if Resources.Load found
				/// nothing under its name.
				/// </summary>
				private static readonly Material Metallic;
				private static readonly Material MetallicTransparent;
				private static readonly Material Specular;
				private static readonly Material SpecularTransparent;

				/// <summary>
				/// Shader of the Metallic template; it keeps its default null when any of the four
				/// templates is missing, and so do the keyword fields below.
				/// </summary>
				public static readonly Shader Shader;

				/// <summary>
				/// The property handles are field initializers, which C# runs before the static
				/// constructor body, so they are ready even when the constructor returns early over
				/// a missing template.
				/// </summary>
				public static readonly FloatProperty SrcBlend = new FloatProperty("_SrcBlend");
				public static readonly FloatProperty DstBlend = new FloatProperty("_DstBlend");
				public static readonly FloatProperty Cutoff = new FloatProperty("_Cutoff");
				public static readonly FloatProperty ZWrite = new FloatProperty("_ZWrite");
				public static readonly FloatProperty SmoothnessTextureChannel = new FloatProperty("_SmoothnessTextureChannel");
				public static readonly FloatProperty SpecularHighlights = new FloatProperty("_SpecularHighlights");
				public static readonly FloatProperty BumpScale = new FloatProperty("_BumpScale");
				public static readonly FloatProperty Parallax = new FloatProperty("_Parallax");
				public static readonly FloatProperty OcclusionStrength = new FloatProperty("_OcclusionStrength");
				public static readonly FloatProperty DetailNormalMapScale = new FloatProperty("_DetailNormalMapScale");
				public static readonly FloatProperty MetallicV = new FloatProperty("_Metallic");
				public static readonly FloatProperty Cull = new FloatProperty("_Cull");
				public static readonly FloatProperty SrcBlendAlpha = new FloatProperty("_SrcBlendAlpha");
				public static readonly FloatProperty DstBlendAlpha = new FloatProperty("_DstBlendAlpha");
				public static readonly FloatProperty AlphaToMask = new FloatProperty("_AlphaToMask");
				public static readonly FloatProperty WorkflowMode = new FloatProperty("_WorkflowMode");
				public static readonly FloatProperty Smoothness = new FloatProperty("_Smoothness");
				public static readonly FloatProperty EnvironmentReflections = new FloatProperty("_EnvironmentReflections");
				public static readonly FloatProperty DetailAlbedoMapScale = new FloatProperty("_DetailAlbedoMapScale");
				public static readonly FloatProperty ClearCoatMask = new FloatProperty("_ClearCoatMask");
				public static readonly FloatProperty ClearCoatSmoothness = new FloatProperty("_ClearCoatSmoothness");
				public static readonly FloatProperty Surface = new FloatProperty("_Surface");
				public static readonly FloatProperty Blend = new FloatProperty("_Blend");
				public static readonly FloatProperty AlphaClip = new FloatProperty("_AlphaClip");
				public static readonly FloatProperty BlendModePreserveSpecular = new FloatProperty("_BlendModePreserveSpecular");
				public static readonly FloatProperty ReceiveShadows = new FloatProperty("_ReceiveShadows");
				public static readonly FloatProperty QueueOffset = new FloatProperty("_QueueOffset");
				public static readonly ColorProperty EmissionColor = new ColorProperty("_EmissionColor");
				public static readonly ColorProperty SpecColor = new ColorProperty("_SpecColor");
				public static readonly ColorProperty BaseColor = new ColorProperty("_BaseColor");
				public static readonly TextureProperty BaseMap = new TextureProperty("_BaseMap");
				public static readonly TextureProperty BumpMap = new TextureProperty("_BumpMap");
				public static readonly TextureProperty DetailNormalMap = new TextureProperty("_DetailNormalMap");
				public static readonly TextureProperty SpecGlossMap = new TextureProperty("_SpecGlossMap");
				public static readonly TextureProperty ParallaxMap = new TextureProperty("_ParallaxMap");
				public static readonly TextureProperty OcclusionMap = new TextureProperty("_OcclusionMap");
				public static readonly TextureProperty EmissionMap = new TextureProperty("_EmissionMap");
				public static readonly TextureProperty DetailMask = new TextureProperty("_DetailMask");
				public static readonly TextureProperty DetailAlbedoMap = new TextureProperty("_DetailAlbedoMap");
				public static readonly TextureProperty MetallicGlossMap = new TextureProperty("_MetallicGlossMap");
				public static readonly TextureProperty Lightmaps = new TextureProperty("unity_Lightmaps");
				public static readonly TextureProperty LightmapsInd = new TextureProperty("unity_LightmapsInd");
				public static readonly TextureProperty ShadowMasks = new TextureProperty("unity_ShadowMasks");

				/// <summary>
				/// Filled only at the end of the static constructor, from the Metallic template's
				/// shader; after an early return they hold default LocalKeyword values.
				/// </summary>
				public static readonly LocalKeyword StereoInstancingOn;
				public static readonly LocalKeyword UnitySinglePassStereo;
				public static readonly LocalKeyword StereoMultiviewOn;
				public static readonly LocalKeyword StereoCubemapRenderOn;
				public static readonly LocalKeyword MainLightShadows;
				public static readonly LocalKeyword MainLightShadowsCascade;
				public static readonly LocalKeyword MainLightShadowsScreen;
				public static readonly LocalKeyword AdditionalLightsVertex;
				public static readonly LocalKeyword AdditionalLights;
				public static readonly LocalKeyword EvaluateShMixed;
				public static readonly LocalKeyword EvaluateShVertex;
				public static readonly LocalKeyword ForwardPlus;
				public static readonly LocalKeyword LightmapShadowMixing;
				public static readonly LocalKeyword ShadowsShadowmask;
				public static readonly LocalKeyword DirlightmapCombined;
				public static readonly LocalKeyword LightmapOn;
				public static readonly LocalKeyword DynamiclightmapOn;
				public static readonly LocalKeyword DotsInstancingOn;
				public static readonly LocalKeyword FogLinear;
				public static readonly LocalKeyword FogExp;
				public static readonly LocalKeyword FogExp2;
				public static readonly LocalKeyword InstancingOn;
				public static readonly LocalKeyword Normalmap;
				public static readonly LocalKeyword Parallaxmap;
				public static readonly LocalKeyword ReceiveShadowsOff;
				public static readonly LocalKeyword DetailMulx2;
				public static readonly LocalKeyword DetailScaled;
				public static readonly LocalKeyword AdditionalLightShadows;
				public static readonly LocalKeyword ReflectionProbeBlending;
				public static readonly LocalKeyword ReflectionProbeBoxProjection;
				public static readonly LocalKeyword ShadowsSoft;
				public static readonly LocalKeyword ShadowsSoftLow;
				public static readonly LocalKeyword ShadowsSoftMedium;
				public static readonly LocalKeyword ShadowsSoftHigh;
				public static readonly LocalKeyword ScreenSpaceOcclusion;
				public static readonly LocalKeyword DbufferMrt1;
				public static readonly LocalKeyword DbufferMrt2;
				public static readonly LocalKeyword DbufferMrt3;
				public static readonly LocalKeyword LightLayers;
				public static readonly LocalKeyword LightCookies;
				public static readonly LocalKeyword WriteRenderingLayers;
				public static readonly LocalKeyword LodFadeCrossfade;
				public static readonly LocalKeyword DebugDisplay;
				public static readonly LocalKeyword SurfaceTypeTransparent;
				public static readonly LocalKeyword AlphatestOn;
				public static readonly LocalKeyword AlphapremultiplyOn;
				public static readonly LocalKeyword AlphamodulateOn;
				public static readonly LocalKeyword Emission;
				public static readonly LocalKeyword Metallicspecglossmap;
				public static readonly LocalKeyword SmoothnessTextureAlbedoChannelA;
				public static readonly LocalKeyword Occlusionmap;
				public static readonly LocalKeyword SpecularhighlightsOff;
				public static readonly LocalKeyword EnvironmentreflectionsOff;
				public static readonly LocalKeyword SpecularSetup;
				public static readonly LocalKeyword CastingPunctualLightShadow;
				public static readonly LocalKeyword RenderPassEnabled;
				public static readonly LocalKeyword GbufferNormalsOct;
				public static readonly LocalKeyword EditorVisualization;
				public static readonly LocalKeyword Specglossmap;

				/// <summary>
				/// Each call builds a new Material from the template through Unity's copy
				/// constructor, so changes to the result never reach the template or other copies;
				/// the caller owns the new instance.
				/// </summary>
				public static Material CreateMaterialMetallic()
				{
					return new Material(Metallic);
				}

				public static Material CreateMaterialMetallicTransparent()
				{
					return new Material(MetallicTransparent);
				}

				public static Material CreateMaterialSpecular()
				{
					return new Material(Specular);
				}

				public static Material CreateMaterialSpecularTransparent()
				{
					return new Material(SpecularTransparent);
				}

				/// <summary>
				/// Runs once, on first access to any static member of Lit. All four templates load
				/// before any is checked; the checks then stop at the first missing one, log only
				/// that name, and skip the shader and keyword setup.
				/// </summary>
				static Lit()
				{
					// Path.Combine joins the folder and the asset name; Resources.Load takes a
					// path relative to a Resources folder, without a file extension.
					Metallic = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, MetallicOpaqueName));
					MetallicTransparent = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, MetallicTransparentName));
					Specular = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, SpecularOpaqueName));
					SpecularTransparent = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, SpecularTransparentName));

					// Unity overloads the bool conversion of UnityEngine.Object, so this test is
					// true for a destroyed object as well as for null.
					if (!Metallic)
					{
						LogMissingMaterial(MetallicOpaqueName);

						return;
					}

					if (!MetallicTransparent)
					{
						LogMissingMaterial(MetallicTransparentName);

						return;
					}

					if (!Specular)
					{
						LogMissingMaterial(SpecularOpaqueName);

						return;
					}

					if (!SpecularTransparent)
					{
						LogMissingMaterial(SpecularTransparentName);

						return;
					}

					// Every keyword below is looked up in this one shader, so the resulting
					// LocalKeyword values belong to the Metallic template's shader.
					Shader = Metallic.shader;

					// FindKeyword matches the exact keyword name; each field name is the form
					// PrintKeywords produces from that name.
					StereoInstancingOn = Shader.keywordSpace.FindKeyword("STEREO_INSTANCING_ON");
					UnitySinglePassStereo = Shader.keywordSpace.FindKeyword("UNITY_SINGLE_PASS_STEREO");
					StereoMultiviewOn = Shader.keywordSpace.FindKeyword("STEREO_MULTIVIEW_ON");
					StereoCubemapRenderOn = Shader.keywordSpace.FindKeyword("STEREO_CUBEMAP_RENDER_ON");
					MainLightShadows = Shader.keywordSpace.FindKeyword("_MAIN_LIGHT_SHADOWS");
					MainLightShadowsCascade = Shader.keywordSpace.FindKeyword("_MAIN_LIGHT_SHADOWS_CASCADE");
					MainLightShadowsScreen = Shader.keywordSpace.FindKeyword("_MAIN_LIGHT_SHADOWS_SCREEN");
					AdditionalLightsVertex = Shader.keywordSpace.FindKeyword("_ADDITIONAL_LIGHTS_VERTEX");
					AdditionalLights = Shader.keywordSpace.FindKeyword("_ADDITIONAL_LIGHTS");
					EvaluateShMixed = Shader.keywordSpace.FindKeyword("EVALUATE_SH_MIXED");
					EvaluateShVertex = Shader.keywordSpace.FindKeyword("EVALUATE_SH_VERTEX");
					ForwardPlus = Shader.keywordSpace.FindKeyword("_FORWARD_PLUS");
					LightmapShadowMixing = Shader.keywordSpace.FindKeyword("LIGHTMAP_SHADOW_MIXING");
					ShadowsShadowmask = Shader.keywordSpace.FindKeyword("SHADOWS_SHADOWMASK");
					DirlightmapCombined = Shader.keywordSpace.FindKeyword("DIRLIGHTMAP_COMBINED");
					LightmapOn = Shader.keywordSpace.FindKeyword("LIGHTMAP_ON");
					DynamiclightmapOn = Shader.keywordSpace.FindKeyword("DYNAMICLIGHTMAP_ON");
					DotsInstancingOn = Shader.keywordSpace.FindKeyword("DOTS_INSTANCING_ON");
					FogLinear = Shader.keywordSpace.FindKeyword("FOG_LINEAR");
					FogExp = Shader.keywordSpace.FindKeyword("FOG_EXP");
					FogExp2 = Shader.keywordSpace.FindKeyword("FOG_EXP2");
					InstancingOn = Shader.keywordSpace.FindKeyword("INSTANCING_ON");
					Normalmap = Shader.keywordSpace.FindKeyword("_NORMALMAP");
					Parallaxmap = Shader.keywordSpace.FindKeyword("_PARALLAXMAP");
					ReceiveShadowsOff = Shader.keywordSpace.FindKeyword("_RECEIVE_SHADOWS_OFF");
					DetailMulx2 = Shader.keywordSpace.FindKeyword("_DETAIL_MULX2");
					DetailScaled = Shader.keywordSpace.FindKeyword("_DETAIL_SCALED");
					AdditionalLightShadows = Shader.keywordSpace.FindKeyword("_ADDITIONAL_LIGHT_SHADOWS");
					ReflectionProbeBlending = Shader.keywordSpace.FindKeyword("_REFLECTION_PROBE_BLENDING");
					ReflectionProbeBoxProjection = Shader.keywordSpace.FindKeyword("_REFLECTION_PROBE_BOX_PROJECTION");
					ShadowsSoft = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT");
					ShadowsSoftLow = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT_LOW");
					ShadowsSoftMedium = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT_MEDIUM");
					ShadowsSoftHigh = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT_HIGH");
					ScreenSpaceOcclusion = Shader.keywordSpace.FindKeyword("_SCREEN_SPACE_OCCLUSION");
					DbufferMrt1 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT1");
					DbufferMrt2 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT2");
					DbufferMrt3 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT3");
					LightLayers = Shader.keywordSpace.FindKeyword("_LIGHT_LAYERS");
					LightCookies = Shader.keywordSpace.FindKeyword("_LIGHT_COOKIES");
					WriteRenderingLayers = Shader.keywordSpace.FindKeyword("_WRITE_RENDERING_LAYERS");
					LodFadeCrossfade = Shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE");
					DebugDisplay = Shader.keywordSpace.FindKeyword("DEBUG_DISPLAY");
					SurfaceTypeTransparent = Shader.keywordSpace.FindKeyword("_SURFACE_TYPE_TRANSPARENT");
					AlphatestOn = Shader.keywordSpace.FindKeyword("_ALPHATEST_ON");
					AlphapremultiplyOn = Shader.keywordSpace.FindKeyword("_ALPHAPREMULTIPLY_ON");
					AlphamodulateOn = Shader.keywordSpace.FindKeyword("_ALPHAMODULATE_ON");
					Emission = Shader.keywordSpace.FindKeyword("_EMISSION");
					Metallicspecglossmap = Shader.keywordSpace.FindKeyword("_METALLICSPECGLOSSMAP");
					SmoothnessTextureAlbedoChannelA = Shader.keywordSpace.FindKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A");
					Occlusionmap = Shader.keywordSpace.FindKeyword("_OCCLUSIONMAP");
					SpecularhighlightsOff = Shader.keywordSpace.FindKeyword("_SPECULARHIGHLIGHTS_OFF");
					EnvironmentreflectionsOff = Shader.keywordSpace.FindKeyword("_ENVIRONMENTREFLECTIONS_OFF");
					SpecularSetup = Shader.keywordSpace.FindKeyword("_SPECULAR_SETUP");
					CastingPunctualLightShadow = Shader.keywordSpace.FindKeyword("_CASTING_PUNCTUAL_LIGHT_SHADOW");
					RenderPassEnabled = Shader.keywordSpace.FindKeyword("_RENDER_PASS_ENABLED");
					GbufferNormalsOct = Shader.keywordSpace.FindKeyword("_GBUFFER_NORMALS_OCT");
					EditorVisualization = Shader.keywordSpace.FindKeyword("EDITOR_VISUALIZATION");
					Specglossmap = Shader.keywordSpace.FindKeyword("_SPECGLOSSMAP");
				}
			}

			/// <summary>
			/// Same template pattern as Lit, with three templates (opaque, cutout and transparent),
			/// plus RenderType tag strings and helpers that copy textures between materials and
			/// switch specular highlights.
			/// </summary>
			public static class SimpleLit
			{
				private const string OpaqueName = "SimpleLit_Opaque";
				private const string CutoutName = "SimpleLit_Cutout";
				private const string TransparentName = "SimpleLit_Transparent";

				/// <summary>
				/// Each is null if Resources.Load found nothing under its name; only Opaque and
				/// Transparent are required for the shader and keywords to be set.
				/// </summary>
				private static readonly Material Opaque;
				private static readonly Material Cutout;
				private static readonly Material Transparent;

				/// <summary>
				/// Shader of the Opaque template; set when Opaque and Transparent both load, even
				/// if Cutout is missing.
				/// </summary>
				public static readonly Shader Shader;

				public static readonly FloatProperty SrcBlend = new FloatProperty("_SrcBlend");
				public static readonly FloatProperty DstBlend = new FloatProperty("_DstBlend");
				public static readonly FloatProperty Cutoff = new FloatProperty("_Cutoff");
				public static readonly FloatProperty ZWrite = new FloatProperty("_ZWrite");
				public static readonly FloatProperty SpecularHighlights = new FloatProperty("_SpecularHighlights");
				public static readonly FloatProperty BumpScale = new FloatProperty("_BumpScale");
				public static readonly FloatProperty Cull = new FloatProperty("_Cull");
				public static readonly FloatProperty SrcBlendAlpha = new FloatProperty("_SrcBlendAlpha");
				public static readonly FloatProperty DstBlendAlpha = new FloatProperty("_DstBlendAlpha");
				public static readonly FloatProperty AlphaToMask = new FloatProperty("_AlphaToMask");
				public static readonly FloatProperty Smoothness = new FloatProperty("_Smoothness");
				public static readonly FloatProperty Surface = new FloatProperty("_Surface");
				public static readonly FloatProperty Blend = new FloatProperty("_Blend");
				public static readonly FloatProperty AlphaClip = new FloatProperty("_AlphaClip");
				public static readonly FloatProperty BlendModePreserveSpecular = new FloatProperty("_BlendModePreserveSpecular");
				public static readonly FloatProperty ReceiveShadows = new FloatProperty("_ReceiveShadows");
				public static readonly FloatProperty QueueOffset = new FloatProperty("_QueueOffset");
				public static readonly FloatProperty SmoothnessSource = new FloatProperty("_SmoothnessSource");
				public static readonly ColorProperty EmissionColor = new ColorProperty("_EmissionColor");
				public static readonly ColorProperty SpecColor = new ColorProperty("_SpecColor");
				public static readonly ColorProperty BaseColor = new ColorProperty("_BaseColor");
				public static readonly TextureProperty BaseMap = new TextureProperty("_BaseMap");
				public static readonly TextureProperty BumpMap = new TextureProperty("_BumpMap");
				public static readonly TextureProperty SpecGlossMap = new TextureProperty("_SpecGlossMap");
				public static readonly TextureProperty EmissionMap = new TextureProperty("_EmissionMap");
				public static readonly TextureProperty Lightmaps = new TextureProperty("unity_Lightmaps");
				public static readonly TextureProperty LightmapsInd = new TextureProperty("unity_LightmapsInd");
				public static readonly TextureProperty ShadowMasks = new TextureProperty("unity_ShadowMasks");

				/// <summary>
				/// String constants for the RenderType shader tag, one value per template kind:
				/// opaque, transparent and transparent cutout.
				/// </summary>
				public const string TagRenderTypeKey = "RenderType";
				public const string TagRenderTypeValueOpaque = "Opaque";
				public const string TagRenderTypeValueTransparent = "Transparent";
				public const string TagRenderTypeValueTransparentCutout = "TransparentCutout";

				/// <summary>
				/// Prefixed with Keyword, unlike the Lit and Unlit tables; filled at the end of the
				/// static constructor from the Opaque template's shader and left at their defaults
				/// after an early return.
				/// </summary>
				public static readonly LocalKeyword KeywordStereoInstancingOn;
				public static readonly LocalKeyword KeywordUnitySinglePassStereo;
				public static readonly LocalKeyword KeywordStereoMultiviewOn;
				public static readonly LocalKeyword KeywordStereoCubemapRenderOn;
				public static readonly LocalKeyword KeywordMainLightShadows;
				public static readonly LocalKeyword KeywordMainLightShadowsCascade;
				public static readonly LocalKeyword KeywordMainLightShadowsScreen;
				public static readonly LocalKeyword KeywordAdditionalLightsVertex;
				public static readonly LocalKeyword KeywordAdditionalLights;
				public static readonly LocalKeyword KeywordEvaluateShMixed;
				public static readonly LocalKeyword KeywordEvaluateShVertex;
				public static readonly LocalKeyword KeywordLightmapShadowMixing;
				public static readonly LocalKeyword KeywordShadowsShadowmask;
				public static readonly LocalKeyword KeywordForwardPlus;
				public static readonly LocalKeyword KeywordDirlightmapCombined;
				public static readonly LocalKeyword KeywordLightmapOn;
				public static readonly LocalKeyword KeywordDynamiclightmapOn;
				public static readonly LocalKeyword KeywordDotsInstancingOn;
				public static readonly LocalKeyword KeywordFogLinear;
				public static readonly LocalKeyword KeywordFogExp;
				public static readonly LocalKeyword KeywordFogExp2;
				public static readonly LocalKeyword KeywordInstancingOn;
				public static readonly LocalKeyword KeywordNormalmap;
				public static readonly LocalKeyword KeywordReceiveShadowsOff;
				public static readonly LocalKeyword KeywordAdditionalLightShadows;
				public static readonly LocalKeyword KeywordShadowsSoft;
				public static readonly LocalKeyword KeywordShadowsSoftLow;
				public static readonly LocalKeyword KeywordShadowsSoftMedium;
				public static readonly LocalKeyword KeywordShadowsSoftHigh;
				public static readonly LocalKeyword KeywordScreenSpaceOcclusion;
				public static readonly LocalKeyword KeywordDbufferMrt1;
				public static readonly LocalKeyword KeywordDbufferMrt2;
				public static readonly LocalKeyword KeywordDbufferMrt3;
				public static readonly LocalKeyword KeywordLightLayers;
				public static readonly LocalKeyword KeywordLightCookies;
				public static readonly LocalKeyword KeywordWriteRenderingLayers;
				public static readonly LocalKeyword KeywordDebugDisplay;
				public static readonly LocalKeyword KeywordLodFadeCrossfade;
				public static readonly LocalKeyword KeywordEmission;
				public static readonly LocalKeyword KeywordSurfaceTypeTransparent;
				public static readonly LocalKeyword KeywordAlphatestOn;
				public static readonly LocalKeyword KeywordAlphapremultiplyOn;
				public static readonly LocalKeyword KeywordAlphamodulateOn;
				public static readonly LocalKeyword KeywordSpecglossmap;
				public static readonly LocalKeyword KeywordSpecularColor;
				public static readonly LocalKeyword KeywordGlossinessFromBaseAlpha;
				public static readonly LocalKeyword KeywordCastingPunctualLightShadow;
				public static readonly LocalKeyword KeywordGbufferNormalsOct;
				public static readonly LocalKeyword KeywordRenderPassEnabled;
				public static readonly LocalKeyword KeywordEditorVisualization;

				/// <summary>
				/// Each factory returns a new copy of its template. CreateMaterialCutout depends on
				/// the Cutout template having loaded, which, unlike the other two, is not needed
				/// for the shader and keywords to be set.
				/// </summary>
				public static Material CreateMaterialOpaque()
				{
					return new Material(Opaque);
				}

				public static Material CreateMaterialCutout()
				{
					return new Material(Cutout);
				}

				public static Material CreateMaterialTransparent()
				{
					return new Material(Transparent);
				}

				/// <summary>
				/// Unlike Lit, a missing Cutout template is logged but does not stop setup; only a
				/// missing Opaque or Transparent template ends the constructor early.
				/// </summary>
				static SimpleLit()
				{
					Opaque = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, OpaqueName));
					Cutout = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, CutoutName));
					Transparent = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, TransparentName));

					if (!Opaque)
					{
						LogMissingMaterial(OpaqueName);

						return;
					}

					// No return here, so with only Cutout missing the Transparent check, the
					// shader and all keywords still go ahead.
					if (!Cutout)
					{
						LogMissingMaterial(CutoutName);
					}

					if (!Transparent)
					{
						LogMissingMaterial(TransparentName);

						return;
					}

					// Keywords below are looked up in the Opaque template's shader.
					Shader = Opaque.shader;

					KeywordStereoInstancingOn = Shader.keywordSpace.FindKeyword("STEREO_INSTANCING_ON");
					KeywordUnitySinglePassStereo = Shader.keywordSpace.FindKeyword("UNITY_SINGLE_PASS_STEREO");
					KeywordStereoMultiviewOn = Shader.keywordSpace.FindKeyword("STEREO_MULTIVIEW_ON");
					KeywordStereoCubemapRenderOn = Shader.keywordSpace.FindKeyword("STEREO_CUBEMAP_RENDER_ON");
					KeywordMainLightShadows = Shader.keywordSpace.FindKeyword("_MAIN_LIGHT_SHADOWS");
					KeywordMainLightShadowsCascade = Shader.keywordSpace.FindKeyword("_MAIN_LIGHT_SHADOWS_CASCADE");
					KeywordMainLightShadowsScreen = Shader.keywordSpace.FindKeyword("_MAIN_LIGHT_SHADOWS_SCREEN");
					KeywordAdditionalLightsVertex = Shader.keywordSpace.FindKeyword("_ADDITIONAL_LIGHTS_VERTEX");
					KeywordAdditionalLights = Shader.keywordSpace.FindKeyword("_ADDITIONAL_LIGHTS");
					KeywordEvaluateShMixed = Shader.keywordSpace.FindKeyword("EVALUATE_SH_MIXED");
					KeywordEvaluateShVertex = Shader.keywordSpace.FindKeyword("EVALUATE_SH_VERTEX");
					KeywordLightmapShadowMixing = Shader.keywordSpace.FindKeyword("LIGHTMAP_SHADOW_MIXING");
					KeywordShadowsShadowmask = Shader.keywordSpace.FindKeyword("SHADOWS_SHADOWMASK");
					KeywordForwardPlus = Shader.keywordSpace.FindKeyword("_FORWARD_PLUS");
					KeywordDirlightmapCombined = Shader.keywordSpace.FindKeyword("DIRLIGHTMAP_COMBINED");
					KeywordLightmapOn = Shader.keywordSpace.FindKeyword("LIGHTMAP_ON");
					KeywordDynamiclightmapOn = Shader.keywordSpace.FindKeyword("DYNAMICLIGHTMAP_ON");
					KeywordDotsInstancingOn = Shader.keywordSpace.FindKeyword("DOTS_INSTANCING_ON");
					KeywordFogLinear = Shader.keywordSpace.FindKeyword("FOG_LINEAR");
					KeywordFogExp = Shader.keywordSpace.FindKeyword("FOG_EXP");
					KeywordFogExp2 = Shader.keywordSpace.FindKeyword("FOG_EXP2");
					KeywordInstancingOn = Shader.keywordSpace.FindKeyword("INSTANCING_ON");
					KeywordNormalmap = Shader.keywordSpace.FindKeyword("_NORMALMAP");
					KeywordReceiveShadowsOff = Shader.keywordSpace.FindKeyword("_RECEIVE_SHADOWS_OFF");
					KeywordAdditionalLightShadows = Shader.keywordSpace.FindKeyword("_ADDITIONAL_LIGHT_SHADOWS");
					KeywordShadowsSoft = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT");
					KeywordShadowsSoftLow = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT_LOW");
					KeywordShadowsSoftMedium = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT_MEDIUM");
					KeywordShadowsSoftHigh = Shader.keywordSpace.FindKeyword("_SHADOWS_SOFT_HIGH");
					KeywordScreenSpaceOcclusion = Shader.keywordSpace.FindKeyword("_SCREEN_SPACE_OCCLUSION");
					KeywordDbufferMrt1 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT1");
					KeywordDbufferMrt2 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT2");
					KeywordDbufferMrt3 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT3");
					KeywordLightLayers = Shader.keywordSpace.FindKeyword("_LIGHT_LAYERS");
					KeywordLightCookies = Shader.keywordSpace.FindKeyword("_LIGHT_COOKIES");
					KeywordWriteRenderingLayers = Shader.keywordSpace.FindKeyword("_WRITE_RENDERING_LAYERS");
					KeywordDebugDisplay = Shader.keywordSpace.FindKeyword("DEBUG_DISPLAY");
					KeywordLodFadeCrossfade = Shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE");
					KeywordEmission = Shader.keywordSpace.FindKeyword("_EMISSION");
					KeywordSurfaceTypeTransparent = Shader.keywordSpace.FindKeyword("_SURFACE_TYPE_TRANSPARENT");
					KeywordAlphatestOn = Shader.keywordSpace.FindKeyword("_ALPHATEST_ON");
					KeywordAlphapremultiplyOn = Shader.keywordSpace.FindKeyword("_ALPHAPREMULTIPLY_ON");
					KeywordAlphamodulateOn = Shader.keywordSpace.FindKeyword("_ALPHAMODULATE_ON");
					KeywordSpecglossmap = Shader.keywordSpace.FindKeyword("_SPECGLOSSMAP");
					KeywordSpecularColor = Shader.keywordSpace.FindKeyword("_SPECULAR_COLOR");
					KeywordGlossinessFromBaseAlpha = Shader.keywordSpace.FindKeyword("_GLOSSINESS_FROM_BASE_ALPHA");
					KeywordCastingPunctualLightShadow = Shader.keywordSpace.FindKeyword("_CASTING_PUNCTUAL_LIGHT_SHADOW");
					KeywordGbufferNormalsOct = Shader.keywordSpace.FindKeyword("_GBUFFER_NORMALS_OCT");
					KeywordRenderPassEnabled = Shader.keywordSpace.FindKeyword("_RENDER_PASS_ENABLED");
					KeywordEditorVisualization = Shader.keywordSpace.FindKeyword("EDITOR_VISUALIZATION");
				}

				/// <summary>
				/// Copies three colors and four textures from source to destination, each only when
				/// both materials declare that property, so materials on different shaders exchange
				/// just the properties they share. This works across shaders because the IDs depend
				/// only on the name: a Lit material's "_BaseMap" can fill a SimpleLit copy. Tiling
				/// and offset vectors, float properties and keywords are not copied, and both
				/// materials must be non-null.
				/// </summary>
				public static void CopyTexturesAndColorTo(Material source, Material destination)
				{
					// Has is checked on the source too, so a source that lacks the property leaves
					// the destination's value as it was.
					if (EmissionColor.Has(source) && EmissionColor.Has(destination))
					{
						EmissionColor.Set(destination, EmissionColor.Get(source));
					}

					if (SpecColor.Has(source) && SpecColor.Has(destination))
					{
						SpecColor.Set(destination, SpecColor.Get(source));
					}

					if (BaseColor.Has(source) && BaseColor.Has(destination))
					{
						BaseColor.Set(destination, BaseColor.Get(source));
					}

					// Textures are copied by reference: afterwards both materials point to the
					// same Texture object.
					if (BaseMap.Has(source) && BaseMap.Has(destination))
					{
						BaseMap.Set(destination, BaseMap.Get(source));
					}

					if (BumpMap.Has(source) && BumpMap.Has(destination))
					{
						BumpMap.Set(destination, BumpMap.Get(source));
					}

					if (SpecGlossMap.Has(source) && SpecGlossMap.Has(destination))
					{
						SpecGlossMap.Set(destination, SpecGlossMap.Get(source));
					}

					if (EmissionMap.Has(source) && EmissionMap.Has(destination))
					{
						EmissionMap.Set(destination, EmissionMap.Get(source));
					}
				}

				/// <summary>
				/// Keeps a float and a keyword in step: "_SpecularHighlights" is set to 1 or 0 and
				/// "_SPECGLOSSMAP" is enabled or disabled to match. The keyword must have been
				/// resolved by the static constructor, and the material must be non-null.
				/// </summary>
				public static void SetSpecularEnabled(Material material, bool value)
				{
					// The bool becomes 1 for true and 0 for false, the form in which the shader
					// float holds the toggle.
					SpecularHighlights.Set(material, value ? 1 : 0);

					if (value)
					{
						material.EnableKeyword(KeywordSpecglossmap);
					}
					else
					{
						material.DisableKeyword(KeywordSpecglossmap);
					}
				}
			}

			/// <summary>
			/// Two templates, opaque and transparent, with the same load-then-check pattern as Lit:
			/// either template missing stops setup before the shader and keywords are set.
			/// </summary>
			public static class Unlit
			{
				private const string OpaqueName = "Unlit_Opaque";
				private const string TransparentName = "Unlit_Transparent";

				private static readonly Material Opaque;
				private static readonly Material Transparent;

				public static readonly Shader Shader;

				/// <summary>
				/// The smallest table here, with no lighting inputs, one color and one texture,
				/// plus "_BlendOp", which the Lit and SimpleLit tables do not list.
				/// </summary>
				public static readonly FloatProperty SrcBlend = new FloatProperty("_SrcBlend");
				public static readonly FloatProperty DstBlend = new FloatProperty("_DstBlend");
				public static readonly FloatProperty Cutoff = new FloatProperty("_Cutoff");
				public static readonly FloatProperty ZWrite = new FloatProperty("_ZWrite");
				public static readonly FloatProperty Cull = new FloatProperty("_Cull");
				public static readonly FloatProperty SrcBlendAlpha = new FloatProperty("_SrcBlendAlpha");
				public static readonly FloatProperty DstBlendAlpha = new FloatProperty("_DstBlendAlpha");
				public static readonly FloatProperty AlphaToMask = new FloatProperty("_AlphaToMask");
				public static readonly FloatProperty Surface = new FloatProperty("_Surface");
				public static readonly FloatProperty Blend = new FloatProperty("_Blend");
				public static readonly FloatProperty AlphaClip = new FloatProperty("_AlphaClip");
				public static readonly FloatProperty QueueOffset = new FloatProperty("_QueueOffset");
				public static readonly FloatProperty BlendOp = new FloatProperty("_BlendOp");
				public static readonly ColorProperty BaseColor = new ColorProperty("_BaseColor");
				public static readonly TextureProperty BaseMap = new TextureProperty("_BaseMap");

				/// <summary>
				/// Filled from the Opaque template's shader at the end of the static constructor;
				/// they keep default values when it returns early.
				/// </summary>
				public static readonly LocalKeyword StereoInstancingOn;
				public static readonly LocalKeyword UnitySinglePassStereo;
				public static readonly LocalKeyword StereoMultiviewOn;
				public static readonly LocalKeyword StereoCubemapRenderOn;
				public static readonly LocalKeyword DebugDisplay;
				public static readonly LocalKeyword DotsInstancingOn;
				public static readonly LocalKeyword FogLinear;
				public static readonly LocalKeyword FogExp;
				public static readonly LocalKeyword FogExp2;
				public static readonly LocalKeyword InstancingOn;
				public static readonly LocalKeyword ScreenSpaceOcclusion;
				public static readonly LocalKeyword DbufferMrt1;
				public static readonly LocalKeyword DbufferMrt2;
				public static readonly LocalKeyword DbufferMrt3;
				public static readonly LocalKeyword LodFadeCrossfade;
				public static readonly LocalKeyword WriteRenderingLayers;
				public static readonly LocalKeyword SurfaceTypeTransparent;
				public static readonly LocalKeyword AlphatestOn;
				public static readonly LocalKeyword AlphamodulateOn;
				public static readonly LocalKeyword GbufferNormalsOct;
				public static readonly LocalKeyword EditorVisualization;

				/// <summary>
				/// Returns a fresh copy of the template on each call, like the Lit and SimpleLit
				/// factories.
				/// </summary>
				public static Material CreateMaterialOpaque()
				{
					return new Material(Opaque);
				}

				public static Material CreateMaterialTransparent()
				{
					return new Material(Transparent);
				}

				/// <summary>
				/// Runs on first access to Unlit; both templates load before either is checked, and
				/// only the first missing one is logged.
				/// </summary>
				static Unlit()
				{
					Opaque = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, OpaqueName));
					Transparent = UnityEngine.Resources.Load<Material>(Path.Combine(MaterialsDirectory, TransparentName));

					if (!Opaque)
					{
						LogMissingMaterial(OpaqueName);

						return;
					}

					if (!Transparent)
					{
						LogMissingMaterial(TransparentName);

						return;
					}

					// Every keyword below is looked up in the Opaque template's shader.
					Shader = Opaque.shader;

					StereoInstancingOn = Shader.keywordSpace.FindKeyword("STEREO_INSTANCING_ON");
					UnitySinglePassStereo = Shader.keywordSpace.FindKeyword("UNITY_SINGLE_PASS_STEREO");
					StereoMultiviewOn = Shader.keywordSpace.FindKeyword("STEREO_MULTIVIEW_ON");
					StereoCubemapRenderOn = Shader.keywordSpace.FindKeyword("STEREO_CUBEMAP_RENDER_ON");
					DebugDisplay = Shader.keywordSpace.FindKeyword("DEBUG_DISPLAY");
					DotsInstancingOn = Shader.keywordSpace.FindKeyword("DOTS_INSTANCING_ON");
					FogLinear = Shader.keywordSpace.FindKeyword("FOG_LINEAR");
					FogExp = Shader.keywordSpace.FindKeyword("FOG_EXP");
					FogExp2 = Shader.keywordSpace.FindKeyword("FOG_EXP2");
					InstancingOn = Shader.keywordSpace.FindKeyword("INSTANCING_ON");
					ScreenSpaceOcclusion = Shader.keywordSpace.FindKeyword("_SCREEN_SPACE_OCCLUSION");
					DbufferMrt1 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT1");
					DbufferMrt2 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT2");
					DbufferMrt3 = Shader.keywordSpace.FindKeyword("_DBUFFER_MRT3");
					LodFadeCrossfade = Shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE");
					WriteRenderingLayers = Shader.keywordSpace.FindKeyword("_WRITE_RENDERING_LAYERS");
					SurfaceTypeTransparent = Shader.keywordSpace.FindKeyword("_SURFACE_TYPE_TRANSPARENT");
					AlphatestOn = Shader.keywordSpace.FindKeyword("_ALPHATEST_ON");
					AlphamodulateOn = Shader.keywordSpace.FindKeyword("_ALPHAMODULATE_ON");
					GbufferNormalsOct = Shader.keywordSpace.FindKeyword("_GBUFFER_NORMALS_OCT");
					EditorVisualization = Shader.keywordSpace.FindKeyword("EDITOR_VISUALIZATION");
				}
			}
		}
	}
}
