/*
 * Static helpers for the split-panel layout tree. Each Container holds two IContainable children,
 * Child1 and Child2, plus a split direction and ratio, and every child points back to its parent
 * through ContainedIn. SplitContainer checks a request and calls PromoteToContainer, which inserts
 * a new Container between a parent and one of its children and puts the new containable on the
 * side chosen by direction. DemoteFromContainer does the reverse once a Container is left with one
 * child. Both keep the child slots and the ContainedIn links in step, then call
 * EnforceSizeRequirements so bounds cascade downwards.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = System.Object;
using Bounds = ValdeDor.Common.Framework.Windowing.Generic.Bounds;

namespace ValdeDor.Common.Framework.Windowing.Utilities
{
    public static class WindowingUtilities
    {
        /// <summary>
        /// Shared set of drop-zone images; as a HashSet it keeps a single entry when the same image
        /// is added twice. This class never adds or removes entries; it only reads them.
        /// </summary>
        public static HashSet<Image> AllDroppableZones = new();
        
        /// <summary>
        /// Toggles Image.enabled on every registered zone, which hides the zone and keeps it out of
        /// raycasts while its GameObject stays active. An empty set does nothing.
        /// </summary>
        public static void EnableDisableAllDroppableZones(bool enable)
        {
            foreach(Image zone in AllDroppableZones)
            {
                zone.enabled = enable;
            }
        }
        
        /// <summary>
        /// Extension that passes bounds.min and bounds.max to UnityUtilities.ResizeObjectToAnchors
        /// as the anchor corners of obj and returns the RectTransform it gives back.
        /// </summary>
        public static RectTransform ResizeUnityObject(this GameObject obj, Bounds bounds)
        {
            return UnityUtilities.ResizeObjectToAnchors(obj, bounds.min, bounds.max);
        }

        /// <summary>
        /// Promotes the given containable to a container and adds it to the container that contains the current containable.
        /// </summary>
        /// <param name="promotedNewContainable">The containable to be promoted to a container.</param>
        /// <param name="promotedExistingContainable">The containable that is already being promoted to a container.</param>
        /// <param name="direction">The Container child direction that the new containable should be added.</param>
        /// <param name="splitRatio">The Ratio that Containables should use to resize the previous parent Container.</param>
        public static bool PromoteToContainer(IContainable promotedNewContainable, IContainable promotedExistingContainable, SplitDirection direction, float splitRatio)
        {
            // Cache the container that holds the current containable
            Container promotionCache = promotedExistingContainable.ContainedIn;
            
            // Determine if the current containable is Child1 of its container
            bool isChild1 = Equals(promotionCache.Child1, promotedExistingContainable);
            // existingChild is promotedExistingContainable read back from the parent slot it
            // occupies; if it is not Child1, it is taken to be Child2 without a further check.
            // Left or Bottom puts the new containable in Child1 of the new Container, and any
            // other direction puts it in Child2. For example, splitting A with B to the Right
            // gives Child1 = A and Child2 = B.
            IContainable existingChild = isChild1 ? promotionCache.Child1 : promotionCache.Child2;

            // Determine which side of the split the current containable should be placed according to the given direction
            bool undemotedFirst = direction == SplitDirection.Left || direction == SplitDirection.Bottom;

            // Create a new container, assigning the original container as its parent, and the current containable promoted to a container as its first child.
            // The new containable is assigned to the left or top child according to whether we have specified 'split left'/'split right' in the direction parameter.
            // The new containable is assigned to the right or bottom child according to whether we have specified 'split left'/'split right' in the direction parameter.
            Container container = new()
            {
                Name = "Container",
                ContainedIn = promotionCache,
                Bounds = promotedExistingContainable.Bounds,
                MinSize = promotionCache.MinSize,
                CurrentSplitDirection = direction,
                SplitRatio = splitRatio,
                Child1 = undemotedFirst ? promotedNewContainable : existingChild,
                Child2 = undemotedFirst ? existingChild : promotedNewContainable
            };

            // The new Container takes the existing child's bounds and the parent's MinSize, so it
            // fills exactly the area that child held, and it carries the requested direction and
            // ratio. Its object instance is created before the ratio is checked, so the failure
            // branch has to destroy it again.
            container.CreateObjectInstance();
            
            // Validate that the split ratio is valid
            if(!container.IsValidSplitRatio(splitRatio, direction))
            {
                // On rejection the parent's sizes are re-enforced and the new instance is
                // destroyed. Until now only the new Container points at the two children, and
                // neither their ContainedIn nor the parent's slot has changed, so the tree is left
                // as it was.
                promotedExistingContainable.ContainedIn.EnforceSizeRequirements();
                container.DestroyInstance();
                return false;
            }
            
            Debug.Log($"Containable {promotedExistingContainable} promoted to Container by {promotedNewContainable}");
            
            // Assign the new split Container as the new parent of the old containable and the new containable
            (isChild1 ? promotionCache.Child1 : promotionCache.Child2).ContainedIn = container;
            // Both children are re-parented to the new Container before its size pass, so
            // EnforceSizeRequirements lays them out by SplitRatio inside it. The parent's slot is
            // switched to the new Container only after that.
            promotedNewContainable.ContainedIn = container;
            
            // Refresh the size requirements for the new Container
            container.EnforceSizeRequirements();
            
            // Assign the new split Container to the child of the old Container (child instance base on which child the demoted Container came from earlier)
            if(isChild1)
                promotionCache.Child1 = container;
            else
                promotionCache.Child2 = container;
            
            // On success the chain runs from the parent to the new Container, which sits in the
            // slot the existing child had, and then to both children under it.
            return true;
        }

        /// <summary>
        /// Demotes the given container from a Container to its last contained containable.
        /// If the containable has a unity object, it is destroyed.
        /// If the container is contained in another container, it is demoted from the parent container.
        /// Updates the parent container's size requirements to refresh the sizes of the containables and Container panels as necessary .
        /// </summary>
        /// <param name="containerDemoted">The given container to be demoted from Container to Containable</param>
        public static void DemoteFromContainer(Container containerDemoted)
        {
            IContainable demotedContainable = containerDemoted;
            if(demotedContainable == null)
                return;
            
            // Demotion applies only to a Container with at most one child left; one that still has
            // both children is logged and left unchanged.
            if(containerDemoted.Child1 != null && containerDemoted.Child2 != null)
            {
                Debug.LogError($"Container {containerDemoted} should not be demoted as it has both children.");
                return;
            }
            
            // Get the last remaining containable
            IContainable lastContainable = containerDemoted.Child1 ?? containerDemoted.Child2;

            // Cache the Container where this soon-to-be demoted Container is contained in, for demoting purposes.
            Container containerDemotedFrom = demotedContainable.ContainedIn;
            
            Debug.Log($"Demoting container {containerDemoted}  " + (containerDemotedFrom == null ? "" : $"to tab group in container {containerDemotedFrom}"));
            
            // If the Container is the highest Container, so we can't demote it, we make sure IContainable-specific information is updated, and return.
            if(containerDemotedFrom == null)
            {
                // A root Container has no parent to hand its child to, so it stays and is
                // normalised instead: the remaining child moves to Child1, Child2 is cleared and
                // sizes are re-enforced. For example, a root holding only Child2 = A ends with
                // Child1 = A and Child2 = null.
                Debug.LogWarning($"Can't demote highest level container {demotedContainable}");
                containerDemoted.Child1 = lastContainable;
                containerDemoted.Child2 = null;
                demotedContainable.EnforceSizeRequirements();
                return;
            }
            
            // Transfer the bounds from the Container to the containable as we might need to allow for any split final bounds after we have demoted it.
            lastContainable.Bounds = containerDemoted.Bounds;
            
            // Transfer the split ratio data from the Container to the containable if the container child is also a container and we need to split it for a new containable.
            if(lastContainable is Container lastContainer)
                lastContainer.SplitRatio = containerDemoted.SplitRatio;
            
            // Demote the container to the last containable (reassign the last containable to its original position before the container caused a split on it)
            if(containerDemotedFrom.Child1 == demotedContainable)
                containerDemotedFrom.Child1 = lastContainable;
            
            // Both parent slots are compared by reference, so whichever one held the demoted
            // Container now holds the remaining child. That child's ContainedIn is then pointed at
            // the parent, which takes the demoted Container out of the tree before its instance is
            // destroyed and sizes are refreshed from the parent.
            if(containerDemotedFrom.Child2 == demotedContainable)
                containerDemotedFrom.Child2 = lastContainable;
            
            // Reassign the parent container to the last containable
            lastContainable.ContainedIn = containerDemotedFrom;
            
            // Destroy the Unity object instance owned by the demoted Container
            // Because demotion will lead to the back-end destruction of the demoted Container, we destroy it in code we know will be executed rather than within the Container's destruction implementation
            if(containerDemoted.HasInstance())
                containerDemoted.DestroyInstance();
            
            // Refresh the size requirements for the Container we have demoted the previous container from.
            // This should refresh sizes cascading onto child containables or sizes of the remaining containable.
            containerDemotedFrom?.EnforceSizeRequirements();
        }

        /// <summary>
        /// Splits a Container that contains IContainable components into new Containers.
        /// </summary>
        /// <param name="containableToBeSplit">The containable that is split by the new containable.</param>
        /// <param name="direction">Split Direction value specifying how the Container should split. Basically, which side of the Containable being split should the newly split Containable be added.</param>
        /// <param name="splitRatio">The ratio between 0-1 display percentages in a container or container every time a Container is created or demoted to correctly size them</param>
        /// <param name="newContainable">The Container or Containable being used to split the base Container at the given ContainableComponent</param>
        public static bool SplitContainer(this IContainable containableToBeSplit, SplitDirection direction, float splitRatio, IContainable newContainable)
        {
            // Nothing to split
            if(containableToBeSplit == null)
            {
                // Every refusal returns false without touching the tree; only the two
                // null-argument cases log an error.
                Debug.LogError("Null containable to be split given to SplitContainer. Ensure the value is set to allow for splitting.");
                return false;
            }
            
            // Only split containables whose container has both children.
            Container container = containableToBeSplit.ContainedIn;
            // A containable with no parent passes this check but is refused a few steps later,
            // because PromoteToContainer needs a parent slot to replace.
            if(container != null)
                if(container.Child1 == null || container.Child2 == null)
                    return false;
            
            // Nothing good, no containable to give as child to the new Container
            if(newContainable == null)
            {
                Debug.LogError("Null new containable given to SplitContainer. Ensure the value is set to allow for splitting.");
                return false;
            }
            
            // No duplicate children
            if(newContainable.ContainedIn == containableToBeSplit.ContainedIn)
                return false;

            // Avoids split containables destroying themselves
            if(container == null || container.Child1 == newContainable || container.Child2 == newContainable)
                return false;

            // Promote new containable to parent the existing containable, through a new Container where the existing containable is demonter
            bool createdContainer = PromoteToContainer(newContainable, containableToBeSplit, direction, splitRatio);

            // After a successful promotion, newContainable.ContainedIn is the new Container, so
            // sizes are enforced from it downwards.
            if(createdContainer)
            {
                // Refresh UI to display changes to new container, and highlight selected container
                newContainable.ContainedIn.EnforceSizeRequirements();

                return createdContainer;
            }
            
            // Clean up Containable or Container that was not successfully split
            if(newContainable.ContainedIn == null && newContainable is IHaveInstance<BaseInstanceData> instance)
                instance.DestroyInstance();
            
            // Reached only when PromoteToContainer refused, so the result is false. Before this
            // return, the new containable's instance is destroyed only when it is an
            // IHaveInstance<BaseInstanceData> with no parent; one still placed in the tree keeps
            // its object.
            return createdContainer;
        }
        
        /// <summary>
        /// Single modal window shared by all OpenModalWindow calls and created on first use.
        /// </summary>
        private static ModalWindowInstance modalInstance;
        /// <summary>
        /// Opens a modal window with a specified title, message, and callback action.
        /// </summary>
        /// <param name="title">The title of the modal window.</param>
        /// <param name="message">The message to be displayed in the modal window.</param>
        /// <param name="parent">The parent transform for the modal window.</param>
        /// <param name="confirmMessage">The message on the close modal window button.</param>
        /// <param name="onConfirmPressed">The action to be performed when the modal window is closed.</param>
        public static void OpenModalWindow(string title, string message, Transform parent, string confirmMessage = "OK", Action onConfirmPressed = null)
        {
            // The first call builds the window from every argument, including parent. Later calls
            // re-run Setup with the new title, message, button text and callback, then reactivate
            // the same window, so parent matters only on the first call.
            if(modalInstance == null)
            {
                modalInstance = UnityObjectFactory.CreateModalWindowInstance(title, message, parent, confirmMessage, onConfirmPressed);
                return;
            }
            
            modalInstance.Setup(title, message, confirmMessage, onConfirmPressed);
            modalInstance.Self.SetActive(true);
        }
    }
}
