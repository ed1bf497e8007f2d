/*
 * Lays out one control per parameter of a bound read-only list and relays layout changes from
 * child layouts to its own layout pass. Bind hands the list to a ParamListBinder that parents new
 * controls under this transform, then hooks every child ILayout so that its LayoutPerformed
 * triggers PerformLayout here.
 */
using System.Linq;
using UnityEngine;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    using ValdeDor.Common.Utilities.UI.Layout;

    public class ParamListLayout : LineUp, IBind<IBindableListRO<IBindableParam>>
    {
        public IBindableListRO<IBindableParam> Target { get; private set; }
        public ParamListBinder Binders { get; } = new ParamListBinder();


        void LateUpdate()
        {
            BindingMethods.PullElements(Target);

            if (Target == null) return;
            // Children created since the last frame need the hook too; removing before adding
            // keeps each child subscribed exactly once, and this object is excluded so its own
            // layout pass does not call itself.
            foreach (ILayout layoutElement in
                GetComponentsInChildren<ILayout>().Where(layout => !ReferenceEquals(layout, this))
            ) {
                layoutElement.LayoutPerformed -= base.PerformLayout;
                layoutElement.LayoutPerformed += base.PerformLayout;
            }
        }

        public void Bind(IBindableListRO<IBindableParam> target)
        {
            Unbind();

            if (target is null) return;
            Target = target;
            Binders.parent = RT;
            Binders.Bind(Target);

            foreach (ILayout layoutElement in
                GetComponentsInChildren<ILayout>().Where(layout => !ReferenceEquals(layout, this))
            ) {
                layoutElement.LayoutPerformed += base.PerformLayout;
            }
            base.PerformLayout();
        }

        public void Unbind()
        {
            if (Target == null) return;

            // Handlers are removed before the binder is unbound.
            foreach (ILayout layoutElement in
                GetComponentsInChildren<ILayout>().Where(layout => !ReferenceEquals(layout, this))
            ) {
                layoutElement.LayoutPerformed -= base.PerformLayout;
            }

            Binders.Unbind();
            Target = null;
        }
    }
}
