using System;
using System.ComponentModel;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Binds two properties together, allowing for both directions of property changed events between them.
    /// Properties bonded through this class MUST both implement INotifyPropertyChanged.
    /// The properties also must be of the same type, unlike the conversion bond which can convert between types.
    /// </summary>
    /// <typeparam name="TLeft">The type of the first (left) object being bonded.</typeparam>
    /// <typeparam name="TValue">The type of the property being bonded.</typeparam>
    /// <typeparam name="TRight">The type of the second (right) object being bonded.</typeparam>
    public class PropertyBond2Way<TLeft, TValue, TRight> : IDisposable
        where TLeft : class, INotifyPropertyChanged
        where TRight : class, INotifyPropertyChanged
    {
        // These are constructor parameters
        readonly string leftPropertyName;
        readonly string rightPropertyName;
        readonly bool updateRightFirst;

        /// <summary>
        /// Both wrappers stay default until Bind runs. Dispose and the Update methods rely on Bind
        /// having been called first.
        /// </summary>
        PropertyRW<TLeft, TValue> left;
        PropertyRW<TRight, TValue> right;

        /// <summary>
        /// Re-entry guards. While one side is being written, the opposite update is blocked, so the
        /// change event raised by that write does not echo back and write the first side again.
        /// </summary>
        bool leftLocked;
        bool rightLocked;

        /// <summary>
        /// Create a new bond between properties on two objects. Call Bind before using this bond.
        /// </summary>
        /// <param name="leftPropertyName">The name of the property on the first (left) object.</param>
        /// <param name="rightPropertyName">The name of the property on the second (right) object.</param>
        /// <param name="updateRightFirst">When initialized the Bind function, should the right property be updated first?</param>
        public PropertyBond2Way(string leftPropertyName, string rightPropertyName, bool updateRightFirst = true)
        {
            this.leftPropertyName = leftPropertyName;
            this.rightPropertyName = rightPropertyName;
            this.updateRightFirst = updateRightFirst;
        }

        /// <summary>
        /// Create a new bond between properties on two objects.
        /// </summary>
        /// <param name="leftPropertyName">The name of the property on the first (left) object.</param>
        /// <param name="rightPropertyName">The name of the property on the second (right) object.</param>
        /// <param name="updateRightFirst">When initialized the Bind function, should the right property be updated first?</param>
        public PropertyBond2Way(TLeft leftObject, string leftPropertyName,
            TRight rightObject, string rightPropertyName, bool updateRightFirst = true)
        {
            this.leftPropertyName = leftPropertyName;
            this.rightPropertyName = rightPropertyName;
            this.updateRightFirst = updateRightFirst;

            Bind((leftObject, rightObject));
        }

        /// <summary>
        /// Binds to two objects. Input must be a tuple of two objects, the first of type TLeft and the second of type TRight
        /// </summary>
        /// <param name="sourceObject">A tuple of two objects with the types of TLeft and TRight</param>
        public void Bind(object sourceObject)
        {
            Check.NotNull(sourceObject);
            sourceObject.CastOrThrow(out (TLeft left, TRight right) sources);

            left = new PropertyRW<TLeft, TValue>(sources.left, leftPropertyName);
            right = new PropertyRW<TRight, TValue>(sources.right, rightPropertyName);

            // Handlers are attached before the initial sync. The locks keep the change event
            // raised by that sync from bouncing back.
            left.Object.PropertyChanged += UpdateRight;
            right.Object.PropertyChanged += UpdateLeft;

            // Initial sync. By default the left value is copied onto the right; otherwise the
            // right is copied onto the left.
            if (updateRightFirst)
                UpdateRight();
            else
                UpdateLeft();
        }

        public void Dispose()
        {
            Check.NotNull(left.Object);
            Check.NotNull(right.Object);

            left.Object.PropertyChanged -= UpdateRight;
            right.Object.PropertyChanged -= UpdateLeft;
        }

        public void UpdateLeft(object sender, PropertyChangedEventArgs e)
        {
            // Only changes of the bonded property pass. An event with another property name or a
            // null name is ignored.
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
            // Skipped while UpdateRight is writing, because that write is what raises the right
            // change event that lands here.
            if (leftLocked) return;
            // Blocks left's change event from re-entering UpdateRight during the write below.
            rightLocked = true;

            left.Value = right.Value;

            rightLocked = false;
        }

        public void UpdateRight()
        {
            if (rightLocked) return;
            leftLocked = true;

            right.Value = left.Value;

            leftLocked = false;
        }
    }
}
