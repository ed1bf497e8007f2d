/*
 * Moves the loaded player to a spawn point's position and rotation. If no spawn point is given,
 * the first loaded SpawnPoint is used; if there is none, the world origin is used.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using UnityEngine;

namespace ValdeDor.Common.Assets.Utilities
{
    public static class PlayerMovementUtilities
    {
        public static void MovePlayerToSpawnPoint(SpawnPoint spawnPoint = null)
        {
            if (spawnPoint == null)
            {
                // For backwards compatibility after the addition of dynamic respawning
                spawnPoint = AssetCache.Instance.LoadedSparks.OfType<SpawnPoint>().FirstOrDefault();
            }

            // These defaults, the origin with no rotation, apply when no spawn point was passed or
            // loaded.
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            if (spawnPoint != null)
            {
                position = spawnPoint.Actor.transform.position;
                rotation = spawnPoint.Actor.transform.rotation;
            }

            var currPlayer = AssetCache.Instance.LoadedPlayer;
            // A player without a CharacterController is not moved at all.
            if (currPlayer.CharacterController != null)
            {
                // Disabling because for whatever reason moving the transform is not reflect on Unity's characterController
                currPlayer.CharacterController.enabled = false;
                // The controller is switched off around the transform writes and switched back on
                // afterwards, as the comment above explains.
                currPlayer.Actor.transform.position = position;
                currPlayer.Actor.transform.rotation = rotation;
                currPlayer.CharacterController.enabled = true;
            }
        }
    }
}
