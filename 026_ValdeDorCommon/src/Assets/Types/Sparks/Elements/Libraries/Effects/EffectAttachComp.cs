/*
 * Keeps a tree of attached actors and marks collision pairs along it through
 * EffectAttachUtils.SetIgnoreCollision, passing true on attach and false on detach. Each component
 * records its direct children in AttachedObjects and its parent in Parent. AttachChild pairs the
 * new child with this object, with this object's attached objects and, through Parent, with each
 * ancestor and its attached objects; it then repeats the same for everything already hanging from
 * the child. DetachChild unmarks the same pairs, so the detached subtree stops ignoring the tree
 * it left but keeps its own internal pairs.
 */
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    public class EffectAttachComp : MonoBehaviour
    {
        public readonly HashSet<GameObject> AttachedObjects = new HashSet<GameObject>();
        
        public Transform Parent;

        public void AttachChild(GameObject childActor, bool setParent = true)
        {
            EffectAttachUtils.SetIgnoreCollision(this.gameObject, childActor, true);

            foreach (var gameObject in AttachedObjects)
            {
                EffectAttachUtils.SetIgnoreCollision(gameObject, childActor, true);
            }
            
            if (Parent != null)
            {
                var effectAttachComp = Parent.GetComponent<EffectAttachComp>();
                if (effectAttachComp != null)
                {
                    // Passing false lets ancestors mark the pairs without adopting the child as
                    // their own.
                    effectAttachComp.AttachChild(childActor, false);
                }
            }

            var comp = childActor.GetOrAddComponent<EffectAttachComp>();
            if (setParent)
            {
                comp.Parent = this.transform;
                AttachedObjects.TryAdd(childActor);
            }
            foreach (var gameObject in comp.AttachedObjects)
            {
                // Runs from this object, so each object already hanging from the child is also
                // paired with this object, its attached objects and its ancestors.
                AttachChild(gameObject, false);
            }
        }

        public void DetachChild(GameObject sparkActor, bool isChildOfThis = true)
        {
            if (isChildOfThis)
            {
                AttachedObjects.Remove(sparkActor);
            }

            EffectAttachUtils.SetIgnoreCollision(this.gameObject, sparkActor, false);

            foreach (var gameObject in AttachedObjects)
            {
                if (gameObject == sparkActor)
                {
                    continue;
                }
                EffectAttachUtils.SetIgnoreCollision(gameObject, sparkActor, false);
            }
            
            if (Parent != null)
            {
                var effectAttachComp = Parent.GetComponent<EffectAttachComp>();
                if (effectAttachComp != null)
                {
                    effectAttachComp.DetachChild(sparkActor, false);
                }
            }

            var comp = sparkActor.GetComponent<EffectAttachComp>();
            if (comp != null)
            {
                if (isChildOfThis)
                {
                    // Only the direct parent clears Parent; calls from ancestors and recursive
                    // calls leave the links inside the detached subtree intact.
                    comp.Parent = null;
                }
                foreach (var gameObject in comp.AttachedObjects)
                {
                    DetachChild(gameObject, false);
                }
            }
        }
    }
}
