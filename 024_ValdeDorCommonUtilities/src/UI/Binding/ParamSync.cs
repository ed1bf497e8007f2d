namespace ValdeDor.Common.Utilities.UI.Binding
{
    public class ParamSync<T> : BindableParam<T>, IBind<IValueWrapper<T>>, IPush, IPoll
    {
        public IValueWrapper<T> Target { get; private set; }

        /// <summary>
        /// Reads false and ignores writes while unbound.
        /// </summary>
        public override bool IsVisible
        {
            get => Target?.IsVisible ?? false;
            set
            {
                if (Target != null)
                {
                    Target.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// With AutoPush, the value is written to the target and read back, so the stored value is
        /// whatever the target kept. Without a target, or with AutoPush off, only the local value
        /// changes.
        /// </summary>
        public override T Value
        {
            set
            {
                if (AutoPush && Target != null)
                {
                    Target.Value = value;
                    value = Target.Value;
                }

                base.Value = value;
            }
        }

        public bool AutoPush { get; set; } = true;

        public ParamSync() { }

        /// <summary>
        /// Bound at once and holding the target's value, taken as Poll takes it (not pushed back),
        /// so a control bound to the new sync reads the target's value.
        /// BindingMethods.CreateParamSync creates syncs through this constructor.
        /// </summary>
        public ParamSync(IValueWrapper<T> target)
        {
            Bind(target);
            Poll();
        }

        /// <summary>
        /// The bound target's label when it has one, so a control bound to this sync shows the
        /// wrapped value's name.
        /// </summary>
        public override string Label => (Target as ILabel)?.Label ?? base.Label;

        public void Bind(IValueWrapper<T> target)
        {
            Unbind();
            if (target == null) { return; }
            Target = target;
        }

        public void Unbind()
        {
            if (Target == null) { return; }
            Target = null;
        }

        /// <summary>
        /// Writes only when the values differ.
        /// </summary>
        public void PushChanges()
        {
            if (Target != null && !Target.ValueEquals(this))
            {
                Target.Value = Value;
            }
        }

        /// <summary>
        /// Uses base.Value so a pulled value is not pushed back to the target; Mutated is still
        /// raised.
        /// </summary>
        public void Poll()
        {
            if (Target != null && !Target.ValueEquals(this))
            {
                base.Value = Target.Value;
            }
        }
    }
}
