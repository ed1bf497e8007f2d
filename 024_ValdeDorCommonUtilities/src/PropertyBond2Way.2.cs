using System;
using System.ComponentModel;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Binds two properties together, allowing for both directions of property changed events between them.
    /// Properties bonded through this class MUST both implement INotifyPropertyChanged.
    /// This bond also allows you to convert the property values when synchronizing property changes.
    /// If you do not need to convert the property values, use PropertyBond2Way instead.
    /// </summary>
    public class PropertyBond2Way<TLeft, TLeftValue, TRight, TRightValue> : IDisposable
        where TLeft : class, INotifyPropertyChanged
        where TRight : class, INotifyPropertyChanged
    {
        readonly string leftPropertyName;
        readonly string rightPropertyName;
        /// <summary>
        /// The converters run on every sync in their direction and are not checked for null. Their
        /// results are written without comparing them to the current value.
        /// </summary>
        readonly Func<TLeftValue, TRightValue> toRight;
        readonly Func<TRightValue, TLeftValue> toLeft;
        readonly bool updateRightFirst;

        PropertyRW<TLeft, TLeftValue> left;
        PropertyRW<TRight, TRightValue> right;

        /// <summary>
        /// Re-entry guards. While one side is being written, the opposite update is skipped, so the
        /// change event from that write does not convert and write back.
        /// </summary>
        bool leftLocked;
        bool rightLocked;

        /// <summary>
        /// Create a new bond between properties on two objects. Call Bind before using this bond.
        /// This bond allows you to convert the property values when synchronizing property changes. If you do not need to convert the property values, use PropertyBond2Way instead.
        /// </summary>
        /// <param name="leftPropertyName">The name of the property on the first (left) object.</param>
        /// <param name="rightPropertyName">The name of the property on the second (right) object.</param>
        /// <param name="toRight">A delegate used to convert the left vlaue to the right value.</param>
        /// <param name="toLeft">A delegate used to convert the right value to the left value.</param>
        /// <param name="updateRightFirst">When initialized the Bind function, should the right property be updated first?</param>
        public PropertyBond2Way(string leftPropertyName, string rightPropertyName,
            Func<TLeftValue, TRightValue> toRight, Func<TRightValue, TLeftValue> toLeft, bool updateRightFirst = true)
        {
            this.leftPropertyName = leftPropertyName;
            this.rightPropertyName = rightPropertyName;

            this.toLeft = toLeft;
            this.toRight = toRight;
            this.updateRightFirst = updateRightFirst;
        }

        /// <summary>
        /// Create a new bond between properties on two objects, while binding the properties.
        /// This bond allows you to convert the property values when synchronizing property changes. If you do not need to convert the property values, use PropertyBond2Way instead.
        /// </summary>
        /// <param name="leftPropertyName">The name of the property on the first (left) object.</param>
        /// <param name="rightPropertyName">The name of the property on the second (right) object.</param>
        /// <param name="toRight">A delegate used to convert the left value to the right value.</param>
        /// <param name="toLeft">A delegate used to convert the right value to the left value.</param>
        /// <param name="updateRightFirst">When initialized, should the right property be updated first?</param>
        public PropertyBond2Way(TLeft leftObject, string leftPropertyName, TRight rightObject, string rightPropertyName, Func<TLeftValue, TRightValue> toRight, Func<TRightValue, TLeftValue> toLeft, bool updateRightFirst = true)
        {
            this.leftPropertyName = leftPropertyName;
            this.rightPropertyName = rightPropertyName;

            this.toLeft = toLeft;
            this.toRight = toRight;
            this.updateRightFirst = updateRightFirst;

            Bind((leftObject, rightObject));
        }

        /// <summary>
        /// Binds to two objects. Input must be a tuple of two objects, the first of type TLeft and the second of type TRight.
        /// </summary>
        /// <param name="sourceObject">A tuple of two objects with the types of TLeft and TRight.</param>
        public void Bind(object sourceObject)
        {
            sourceObject.CastOrThrow(out (TLeft left, TRight right) sources);

            left = new PropertyRW<TLeft, TLeftValue>(sources.left, leftPropertyName);
            right = new PropertyRW<TRight, TRightValue>(sources.right, rightPropertyName);

            // Handlers are attached before the initial sync, and the locks stop the echo that sync
            // would cause.
            left.Object.PropertyChanged += UpdateRight;
            right.Object.PropertyChanged += UpdateLeft;

            // Initial sync. For example, with toRight = v => v.ToString(), an int 5 on the left
            // makes the right "5" once Bind returns.
            if (updateRightFirst)
                UpdateRight();
            else
                UpdateLeft();
        }

        /// <summary>
        /// Needs Bind to have run. It only removes the handlers and leaves both property values as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            left.Object.PropertyChanged -= UpdateRight;
            right.Object.PropertyChanged -= UpdateLeft;
        }

        public void UpdateLeft(object sender, PropertyChangedEventArgs e)
        {
            // An event for another property, or with a null name, is ignored.
            if (e.PropertyName != rightPropertyName)
                return;

            UpdateLeft();
        }

        public void UpdateRight(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != leftPropertyName)
                return;

            UpdateRight();
        }

        public void UpdateLeft()
        {
            if (leftLocked) return;
            // Blocks the echo from the right change event while toLeft's result is written.
            rightLocked = true;

            left.Value = toLeft(right.Value);

            rightLocked = false;
        }

        public void UpdateRight()
        {
            if (rightLocked) return;
            // Blocks the echo from the left change event while toRight's result is written.
            leftLocked = true;

            right.Value = toRight(left.Value);

            leftLocked = false;
        }
    }
}
