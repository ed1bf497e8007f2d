/*
 * Captures a GameObject hierarchy into a tree of serializable Kindling nodes, then rebuilds it or
 * reapplies it from JSON. Capturing walks the live object depth-first. Each node records its name,
 * its active flag and a settings object for each supported component type, then recurses into
 * every child. KindlingUtils parses JSON with the shared contract-resolver settings and rewrites
 * legacy Element type names. It then either builds a fresh hierarchy with Create or pushes the
 * values onto an existing one with Apply, which matches children by name. strictRestoration turns
 * silent skips into exceptions, and in Create it destroys the half-built object before rethrowing.
 */
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	/// <summary>
	/// One node of the captured tree. Its public fields are what Json.NET writes, and go only links
	/// a captured node back to the live object it came from.
	/// </summary>
	[Serializable]
	public class Kindling
	{
		/// <summary>
		/// Used both as the name of a created GameObject and as the Transform.Find key in Apply, so
		/// a scene child renamed after capture is no longer matched.
		/// </summary>
		public string _name;

		public bool active;

		/// <summary>
		/// Stays null when the object had no supported component, and every reader checks for null
		/// rather than expecting an empty list.
		/// </summary>
		public List<IComponentSettings> settings;

		/// <summary>
		/// Null for a leaf node, and Create, Apply and the texture walk all treat null as no
		/// children.
		/// </summary>
		public List<Kindling> children;

		/// <summary>
		/// Excluded from JSON, so a Kindling read back by LoadJson or ApplyJsonToObject has no live
		/// object attached.
		/// </summary>
		[JsonIgnore]
		private readonly GameObject go;


		/// <summary>
		/// Generic implementation for GameObject serialization. This is a Universal Serialization System and is not 
		/// intended to serialize fully into Timeline animations or Assets.
		/// </summary>
		public Kindling() { }

		/// <summary>
		/// Generic implementation for GameObject serialization. This is a Universal Serialization System and is not 
		/// intended to serialize fully into Timeline animations or Assets.
		/// </summary>
		/// <param name="go"></param>
		public Kindling(GameObject go)
		{
			this.go = go;
			this._name = go.name;
			this.active = go.activeSelf;

			// Handshake and save all Supported Types
			foreach (Type supportedType in IComponentSettings.SupportedTypes)
			{
				// TryGetComponent yields only the first component of each supported type, so a
				// second component of the same type on one object is not captured.
				if (go.TryGetComponent(supportedType, out var component))
				{
					// The list is created on the first matching type even if the factory then
					// returns null, so an empty list can end up serialized.
					if (this.settings == null)
					{
						this.settings = new List<IComponentSettings>();
					}
					// A null result from Factory means the component is not wrapped, and it is
					// skipped without error.
					var settingsInterface = IComponentSettings.Factory(component);
					if (settingsInterface != null)
					{
						settingsInterface.Save(component);
						this.settings.Add(settingsInterface);
					}
				}
			}

			// Iterate through the children and replicate their hierarchy
			for (int i = 0; i < go.transform.childCount; i++)
			{
				if (this.children == null)
				{
					this.children = new List<Kindling>();
				}
				// Recursion depth equals hierarchy depth, and children are stored in sibling
				// order, which Create reproduces.
				Kindling newChild = new Kindling(go.transform.GetChild(i).gameObject);
				this.children.Add(newChild);
			}
		}

		/// <summary>
		/// Lenient entry point; the strict checks live in the internal overload.
		/// </summary>
		public Transform Create(Transform parent, string[] bundledAssets = null)
		{
			return Create(parent, bundledAssets, false);
		}

		/// <summary>
		/// Builds the children before this node's own components and sets the active flag last.
		/// Example: a root Panel with children Icon and Label creates Panel, then Icon and Label
		/// under it, each with its components and flag, then loads Panel's components, then sets
		/// Panel's activeSelf.
		/// </summary>
		internal Transform Create(Transform parent, string[] bundledAssets, bool strictRestoration)
		{
			GameObject go = null;
			try
			{
				go = new GameObject(_name);
				// Passing false keeps the new object's local transform at its defaults under the
				// parent instead of preserving a world position.
				go.transform.SetParent(parent, false);

				if (children != null)
				{
					foreach (Kindling child in children)
					{
						// The strict flag is passed down so nested nodes validate their own
						// entries too.
						if (strictRestoration && child == null)
						{
							throw new InvalidOperationException($"Kindling '{_name}' contains a missing child entry.");
						}

						child.Create(go.transform, bundledAssets, strictRestoration);
					}
				}

				if (settings != null)
				{
					foreach (IComponentSettings setting in settings)
					{
						if (strictRestoration && setting == null)
						{
							throw new InvalidOperationException($"Kindling '{_name}' contains a missing component setting.");
						}

						// Reuses a component the new object already has, such as its Transform or
						// one added as a dependency, and adds one only when it is missing.
						Component c = go.GetComponent(setting.Type);
						if (!c)
						{
							c = go.AddComponent(setting.Type);
						}
						// A null array selects Load, while any array, even an empty one, selects
						// LoadWithAssets.
						if (bundledAssets == null)
						{
							setting.Load(c);
						}
						else
						{
							setting.LoadWithAssets(c, bundledAssets);
						}
					}
				}

				go.SetActive(active);
				return go.transform;
			}
			catch when (strictRestoration)
			{
				// The filter means only strict calls clean up. Each nested strict Create destroys
				// its own object and rethrows to its parent, which does the same. Object.Destroy
				// is deferred to the end of the frame, so go is still usable here.
				if (go != null)
				{
					// Destroying this node also removes the children already built under it.
					Object.Destroy(go);
				}
				// A bare throw keeps the original stack trace for the caller.
				throw;
			}
		}

		/// <summary>
		/// Lenient entry point that never throws for a missing child; it logs instead unless
		/// createMissingObjects is set.
		/// </summary>
		public void Apply(GameObject obj, string[] bundledAssets = null, bool createMissingObjects = false)
		{
			ApplyInternal(obj, bundledAssets, createMissingObjects, false);
		}

		internal void Apply(GameObject obj, string[] bundledAssets, bool createMissingObjects, bool strictRestoration)
		{
			ApplyInternal(obj, bundledAssets, createMissingObjects, strictRestoration);
		}

		/// <summary>
		/// Children are applied depth-first before this node's components and active flag. Only
		/// direct children of the object given to the public Apply can be created when missing,
		/// because the recursive call passes false for createMissingObjects. Missing nodes deeper
		/// down are logged instead.
		/// </summary>
		private void ApplyInternal(GameObject obj, string[] bundledAssets, bool createMissingObjects, bool strictRestoration)
		{
			if (strictRestoration && obj == null)
			{
				throw new ArgumentNullException(nameof(obj));
			}

			if (children != null)
			{
				foreach (Kindling child in children)
				{
					if (strictRestoration && child == null)
					{
						throw new InvalidOperationException($"Kindling '{_name}' contains a missing child entry.");
					}

					// Find reads a name containing '/' as a path and returns a single match. Two
					// saved children with the same name therefore both apply to that one object.
					var hierarchyChild = obj.transform.Find(child._name);
					if (hierarchyChild == null)
					{
						if (strictRestoration)
						{
							throw new InvalidOperationException($"[Element Json Apply] Could not find '{child._name}' as a child of '{obj.name}'");
						}

						// Missing subtrees are built with the lenient Create; strict mode never
						// gets here because it has already thrown above.
						if (createMissingObjects)
						{
							child.Create(obj.transform, bundledAssets);
						}
						else
						{
							var errorReport = $"[Element Json Apply] Could not find '{child._name}' as a child of '{obj.name}'";
							LogUtility.LogHierarchyError(obj.transform, errorReport);
						}
					}
					else
					{
						child.ApplyInternal(hierarchyChild.gameObject, bundledAssets, false, strictRestoration);
					}
				}
			}

			if (settings != null)
			{
				foreach (IComponentSettings setting in settings)
				{
					if (strictRestoration && setting == null)
					{
						throw new InvalidOperationException($"Kindling '{_name}' contains a missing component setting.");
					}

					// Unlike in Create, this can find components that are already configured on
					// the existing object, and Load overwrites their values.
					Component c = obj.GetComponent(setting.Type);
					if (!c)
					{
						c = obj.AddComponent(setting.Type);
					}
					if (bundledAssets == null)
					{
						setting.Load(c);
					}
					else
					{
						setting.LoadWithAssets(c, bundledAssets);
					}
				}
			}
			// A node saved as inactive deactivates the target even if it is currently active.
			obj.SetActive(active);
		}

		public string ToJson()
		{
			// Uses the same shared serializer settings as KindlingUtils reads with, so the output
			// can be loaded back through LoadJson.
			return JsonConvert.SerializeObject(this, IComponentSettingsJsonContractResolver.DefaultSettings);
		}

		public IEnumerable<Texture> GetTextures()
		{
			// The set removes duplicates when several nodes reference the same texture.
			var textures = new HashSet<Texture>();
			GetTexturesRecursive(this, textures);
			return textures;
		}

		private static void GetTexturesRecursive(Kindling kindling, HashSet<Texture> textures)
		{
			// Pre-order walk: a node's own textures are gathered before its children's.
			GetTextures(kindling, textures);

			if (kindling.children == null)
			{
				return;
			}

			foreach (var child in kindling.children)
			{
				GetTexturesRecursive(child, textures);
			}
		}

		/// <summary>
		/// Needs go to be non-null, so only a Kindling captured from a live object can be walked;
		/// a null settings list is treated as having no settings.
		/// </summary>
		private static void GetTextures(Kindling kindling, HashSet<Texture> textures)
		{
			foreach (var element in kindling.settings ?? Enumerable.Empty<IComponentSettings>())
			{
				if (element is ParticleSystemSettings particleSystemElement)
				{
					// Only particle system settings contribute material textures here; other
					// settings types are not inspected.
					foreach (var texture in particleSystemElement.particleSystemRenderData.materialSettings.textures)
					{
						textures.Add(texture.asset);
					}
				}
			}

			// Unless we collect the RenderTexture from the graphic here, we may not obtain it in time for serialization
			if (kindling.go.TryGetComponent<Graphic>(out var graphic) &&
				graphic.mainTexture)
			{
				// Read from the live Graphic, so the texture it currently displays is included
				// even when no settings object stores it.
				textures.Add(graphic.mainTexture);
			}
		}
	}

	/// <summary>
	/// Static entry points that take JSON text or a live object and delegate to Kindling.
	/// </summary>
	public static class KindlingUtils
	{
		/// <summary>
		/// Same result as constructing a Kindling from obj and calling ToJson.
		/// </summary>
		[Obsolete("Use Kindling.ToJson()")]
		public static string SaveJson(GameObject obj, string path = "")
		{
			Kindling o = new Kindling(obj);
			return o.ToJson();
		}

		public static Transform LoadJson(string jsonAsset, Transform parent, string[] bundledAssets = null)
		{
			return LoadJson(jsonAsset, parent, bundledAssets, false);
		}

		/// <summary>
		/// Strict mode rejects empty or whitespace JSON, and JSON that deserializes to null such as
		/// the literal null, with InvalidDataException before anything is built.
		/// </summary>
		public static Transform LoadJson(string jsonAsset, Transform parent, string[] bundledAssets, bool strictRestoration)
		{
			if (strictRestoration && string.IsNullOrWhiteSpace(jsonAsset))
			{
				throw new System.IO.InvalidDataException("Kindling JSON is empty.");
			}

			// This is necessary for compatibility with the legacy mapping
			jsonAsset = jsonAsset.Replace(@"ValdeDor.Common.Utilities.UI.Data.Element,", @"ValdeDor.Common.Utilities.UI.Data.Kindling,");

			// Uses the same settings as Kindling.ToJson so saved output round-trips.
			Kindling kindling = JsonConvert.DeserializeObject<Kindling>(jsonAsset, IComponentSettingsJsonContractResolver.DefaultSettings);
			if (strictRestoration && kindling == null)
			{
				throw new System.IO.InvalidDataException("Kindling JSON did not contain an object.");
			}

			// Returns the Transform of the new root, already parented under parent.
			var go = kindling.Create(parent, bundledAssets, strictRestoration);
			return go;
		}

		public static void ApplyJsonToObject(string jsonAsset, GameObject obj, string[] bundledAssets = null, bool createMissingGameObjects = false)
		{
			ApplyJsonToObject(jsonAsset, obj, bundledAssets, createMissingGameObjects, false);
		}

		/// <summary>
		/// In strict mode both the JSON and the target are validated before parsing, so a null obj
		/// fails with ArgumentNullException without any parsing.
		/// </summary>
		public static void ApplyJsonToObject(string jsonAsset, GameObject obj, string[] bundledAssets, bool createMissingGameObjects, bool strictRestoration)
		{
			if (strictRestoration && string.IsNullOrWhiteSpace(jsonAsset))
			{
				throw new System.IO.InvalidDataException("Kindling JSON is empty.");
			}

			if (strictRestoration && obj == null)
			{
				throw new ArgumentNullException(nameof(obj));
			}

			// This is necessary for compatibility with the legacy mapping
			jsonAsset = jsonAsset.Replace(@"ValdeDor.Common.Utilities.UI.Data.Element,", @"ValdeDor.Common.Utilities.UI.Data.Kindling,");

			Kindling kindling = JsonConvert.DeserializeObject<Kindling>(jsonAsset, IComponentSettingsJsonContractResolver.DefaultSettings);
			if (strictRestoration && kindling == null)
			{
				throw new System.IO.InvalidDataException("Kindling JSON did not contain an object.");
			}

			kindling.Apply(obj, bundledAssets, createMissingGameObjects, strictRestoration);
		}

		/// <summary>
		/// Always logs a warning and returns null.
		/// </summary>
		public static string CalculateTransformPath(Component val, Transform parent)
		{
			Debug.LogWarning("CalculateTransformPath does not operate outside of editor. Sending null.");
			return null;
		}

		/// <summary>
		/// A null or empty path returns null without searching. Otherwise the path is resolved
		/// relative to component's transform, and a missing object or a missing component both give
		/// null.
		/// </summary>
		public static T SearchForComponent<T>(Component component, string path) where T : Component
		{
			Transform foundElement = !string.IsNullOrEmpty(path) ? component.transform.Find(path) : null;
			return foundElement != null ? foundElement.GetComponent<T>() : default;
		}
	}
}
