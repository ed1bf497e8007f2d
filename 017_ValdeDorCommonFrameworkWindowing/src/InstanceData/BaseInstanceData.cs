/*
 * Wraps a scene GameObject so its owner can hide or remove it. Both operations do nothing once
 * Self is null or already destroyed, because Unity's null check also covers destroyed objects.
 */
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.InstanceData
{
    [System.Serializable]
    public class BaseInstanceData
    {
        public GameObject Self;
        
        public BaseInstanceData(GameObject self)
        {
            Self = self;
        }

        public virtual void Destroy()
        {
            if (Self == null)
            {
                return;
            }
            
            // Outside play mode in the editor, deferred Destroy is not processed, so the object is
            // removed immediately.
            if (Application.isEditor && !Application.isPlaying)
            {
                Object.DestroyImmediate(Self);
            }
            else
            {
                Object.Destroy(Self);
            }
        }

        public virtual void Disable()
        {
            if (Self == null)
            {
                return;
            }
            Self.SetActive(false);
        }
    }
}
