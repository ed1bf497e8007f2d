/*
 * Shows the currently loaded book as a single-entry enum and maps selections back to it. Both
 * conversions ignore their input: the parameter side becomes the book loaded in StateManager, and
 * the control side selects index 0 of one reused DynamicEnum. Poll keeps that single entry's label
 * equal to the book's Name.
 */
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    public class BookControl : ControlConverter<BookPtr, DynamicEnum>, IPoll
    {
        private DynamicEnum dynamicEnum;
        
        private Book CurrentBook => Singleton<StateManager>.Instance.Assets.LoadedBook;

        protected override void Awake()
        {
            base.Awake();
            dynamicEnum = new DynamicEnum();
        }

        protected override BookPtr ConvertValue(DynamicEnum value)
        {
            return CurrentBook;
        }

        protected override DynamicEnum ConvertValue(BookPtr value)
        {
            dynamicEnum.CurrentIndex = 0;
            return dynamicEnum;
        }

        public void Poll()
        {
            dynamicEnum.DisplayNames.SetCount(1);
            dynamicEnum.DisplayNames[0] = CurrentBook.Name;
        }
    }
}
