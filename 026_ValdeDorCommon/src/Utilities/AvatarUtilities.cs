/*
 * Maps a body type read from metadata to one of two humanoid Avatars, which are loaded lazily from
 * Resources, and assigns it to an Animator.
 */
using System;
using ValdeDor.Common.Assets.Types.Common;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class AvatarUtilities
    {
        public static readonly string PlayerBodyTypeKey = "BodyType";
        public enum BodyType
        {
            Masculine,
            Feminine
        }

        private static Avatar loadedMasculineAvatar;
        private static Avatar loadedFeminineAvatar;

        public static Avatar MasculineAvatar
        {
            get
            {
                // Loaded on first use and then cached; if the load returns null, the next access
                // tries again.
                if (loadedMasculineAvatar == null)
                {
                    loadedMasculineAvatar = Resources.Load<Avatar>(@"Player/Avatars/MasculineAvatar");
                }
                return loadedMasculineAvatar;
            }
        }

        public static Avatar FeminineAvatar
        {
            get
            {
                if (loadedFeminineAvatar == null)
                {
                    loadedFeminineAvatar = Resources.Load<Avatar>(@"Player/Avatars/FeminineAvatar");
                }
                return loadedFeminineAvatar;
            }
        }

        public static void TrySetBodyTypeFromMetadata(Animator animator,Metadata metadata, out BodyType bodyType)
        {
            // Stays Feminine only when the metadata is null or lacks the key; once the key exists,
            // TryParse decides the result.
            bodyType = BodyType.Feminine;
            
            if (metadata != null && metadata.KeyVals.TryGetValue(PlayerBodyTypeKey, out var bodyTypeString))
            {
                if (bodyTypeString.Length > 0)
                {
                    // Upper-cases only the first letter, so "masculine" becomes "Masculine".
                    bodyTypeString = bodyTypeString[0].ToString().ToUpper() + bodyTypeString.Substring(1);
                }
                
                // On failure TryParse sets default(BodyType), which is Masculine, so "tall" gives
                // Masculine, while "1" parses by number to Feminine.
                Enum.TryParse(bodyTypeString, out bodyType);
            }
            
            SetProperBodyTypeAvatar(animator,bodyType);
        }

        public static void SetProperBodyTypeAvatar(Animator animator, BodyType bodyType)
        {
            // Rebinds after swapping the avatar so the animator uses the new rig mapping.
            animator.avatar = bodyType == BodyType.Masculine ? MasculineAvatar : FeminineAvatar;
            animator.Rebind();
        }
    }
}
