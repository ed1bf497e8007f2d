/*
 * Keeps a list of ParamControl instances in step with a bindable list of parameters, creating and
 * binding a control when an element appears and destroying it when the element goes away.
 */
using System;
using UnityEngine;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class ParamListBinder : ListBinder<IBindableParam, ParamControl>
    {
        public Transform parent;

        public ParamListBinder() {}
        public ParamListBinder(Transform parent)
        {
            this.parent = parent;
        }

        protected override void InitializeElement(object sender, BindableListEventArgs args)
        {
            IBindableParam param = args.GetElement<IBindableParam>();
            ParamControl control = ParamControl.Create(param, parent);
            // A null placeholder is stored when no control could be made, so binder positions keep
            // matching element indices.
            if (control == null) {
                binders.Insert(args.Index, null);
                return;
            }
            control.Bind(param);
            binders.Insert(args.Index, control);
        }

        protected override void DeInitializeElement(object sender, BindableListEventArgs args)
        {
            ParamControl control = binders[args.Index];
            binders.RemoveAt(args.Index);
            if (control) {
                var controlGO = control.gameObject;
                // Deactivating first hides the control at once, because Destroy only takes effect
                // at the end of the frame.
                controlGO.SetActive(false);
                UnityEngine.Object.Destroy(controlGO);
            }
        }
    }
}
