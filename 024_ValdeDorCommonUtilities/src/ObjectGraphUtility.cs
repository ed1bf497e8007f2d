namespace ValdeDor.Common.Utilities
{
    public static class ObjectGraphUtility
    {
        /// <summary>
        /// Connect a parent and child. Parent must not be null.
        /// </summary>
        public static void Connect<TParent, TChild>(this TParent parent, TChild child)
            where TParent : class, IParent<TChild>
            where TChild : class, IChild<TParent>
        {
            if (child == null)
            {
                return;
            }

            if (parent != null)
            {
                // Checking Contains first keeps a child from being listed twice when Connect is
                // called repeatedly.
                if (!parent.Children.Contains(child))
                {
                    parent.Children.Add(child);
                }
            }

            // Children are updated before this check, so a child whose Parent is already set still
            // gets added to the list if it was missing.
            if (child.Parent == parent)
            {
                return;
            }

            if (child.Parent != null)
            {
                // The old parent's Disconnect sets child.Parent to null before the new parent is
                // assigned on the next line.
                child.Parent.Disconnect(child);
            }
            child.Parent = parent;
        }

        /// <summary>
        /// Disconnects the parent from the child if they are connected. Parent can be null.
        /// </summary>
        public static void Disconnect<TParent, TChild>(this TParent parent, TChild child)
            where TParent : class, IParent<TChild>
            where TChild : class, IChild<TParent>
        {
            if (child == null)
            {
                return;
            }

            // Parent is cleared even when parent is null or is not the child's current parent.
            child.Parent = null;

            if (parent == null)
            {
                return;
            }

            parent.Children.Remove(child);
        }

        /// <summary>
        /// Checks if the child and parent are connected.
        /// </summary>
        public static bool AreConnected<TParent, TChild>(this TParent parent, TChild child)
            where TParent : class, IParent<TChild>
            where TChild : class, IChild<TParent>
        {
            // Both sides must agree; a link held on only one side counts as not connected.
            return child.Parent == parent && parent.Children.Contains(child);
        }
    }
}
