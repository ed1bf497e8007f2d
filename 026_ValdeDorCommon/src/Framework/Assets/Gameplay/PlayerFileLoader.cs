/*
 * Builds a Player from either a bare .glb model or a packaged player file. A package is resolved,
 * admitted and extracted; its first .glb entry becomes the model, and an entry whose path contains
 * Metadata.txt is read as metadata. The model is loaded through the actor loader, its colliders
 * are removed, it is moved to the player layer, and it replaces the children of the Avatar object
 * in a new Player prefab instance. The animator is then rebound and, when metadata exists, given
 * the avatar for the body type that metadata names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using UnityEngine;
using File = System.IO.File;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    class PlayerFileLoader : FileLoader<PlayerFileLoader, Player>
    {
        public override async Task<Player> Load(Spark.BundledAssetInfo fileInfoPath)
        {
            string metadataPath = null;
            string pathToActor;

            // The extension test ignores case, so "Hero.GLB" is loaded directly, with no admission
            // check and no metadata.
            if (fileInfoPath.Path.ToLower().EndsWith(".glb"))
            {
                pathToActor = fileInfoPath.Path;
            }
            else
            {
                var resolvedPath = Constants.FileExtensions.ResolveExistingFile(
                    fileInfoPath.Path,
                    Constants.FileExtensions.FileExtensionKind.Player
                );
                var admissionResult = PackageAdmissionService.Admit(resolvedPath);
                if (!admissionResult.IsSuccess)
                {
                    PackageAdmissionService.LogFailure(resolvedPath, admissionResult);
                    return null;
                }

                var zipReader = new ZipReader(resolvedPath);
                
                var files = zipReader.Extract()
                    .Select(x => x.FullName)
                    .ToList();

                // Only the first .glb entry in extraction order is used.
                pathToActor = files.Where(x => x.ToLower().EndsWith(".glb")).FirstOrDefault();
                // Contains is case-sensitive and matches anywhere in the full path.
                metadataPath = files.FirstOrDefault(x => x.Contains("Metadata.txt"));

                var avatarPath =
                    files.FirstOrDefault(x => x.Contains("Avatar.asset"));
            }

            Metadata metadata = null; 
            if (!string.IsNullOrEmpty(metadataPath))
            {
                var json = await File.ReadAllTextAsync(metadataPath);
                // Relies on a conversion from string to Metadata.
                metadata = json;
            }
            
            if (!string.IsNullOrEmpty(pathToActor))
            {
                var actorInfo = new Spark.BundledAssetInfo(Path.GetFileName(pathToActor), pathToActor, "LegacyEmbedded");
                var actor = await ActorFileLoader.Instance.Load(actorInfo);

                // Every collider in the model is destroyed; Destroy takes effect at the end of the
                // frame.
                actor.GetComponentsInChildren<Collider>().ForEach(GameObject.Destroy);

                foreach (var transform in actor.GetComponentsInChildren<Transform>())
                {
                    // Applies to every transform in the model's hierarchy, including its root.
                    transform.gameObject.layer = Constants.Layers.Player;
                }

                var player = GameObject.Instantiate(Resources.Load<GameObject>(@"Player/Player"));
                var avatar = player.transform.Find("Avatar");

                // Runs backwards because DestroyImmediate removes a child at once and shifts later
                // indexes; running forwards would skip every other child.
                for (int i = avatar.childCount - 1; i >= 0; i--)
                {
                    GameObject.DestroyImmediate(avatar.GetChild(i).gameObject);
                }

                // Passing false keeps the model's local position, rotation and scale relative to
                // Avatar instead of its world pose.
                actor.transform.SetParent(avatar, false);
                
                var animator = player.GetComponent<Animator>();
                // Rebinds so the animator picks up the newly attached hierarchy.
                animator.Rebind();
                
                // Without metadata, the prefab's existing avatar is kept.
                if (metadata != null)
                {
                    AvatarUtilities.TrySetBodyTypeFromMetadata(animator, metadata, out var bodyType);
                }

                return new Player(player);
			}
			else
			{
				// A package with no .glb entry logs an error and returns null.
				Debug.LogError($"{GetType().Name}: '{fileInfoPath}' is empty");
			}

			return null;
		}

		public override Task<Player[]> Load(IEnumerable<Spark.BundledAssetInfo> assetPaths)
		{
			throw new NotImplementedException("Player does not support loading multiple at once.");
		}
	}
}
