/*
 * Wraps an ICause for the UI. It exposes the cause's enabled flag, its parameters as a list of
 * synced settings, and its connections through a ConnectionsUIBond built over the cause's outputs.
 * Bind builds all of these, and Unbind tears them down. Poll re-reads the enabled flag, recomputes
 * which Vector3 settings use builder axis mapping, and pulls the current setting values.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using UnityEngine;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class BindableCause : IBind<ICause>, IBind, ISettings, INotifyEnabled, IEnabled, IConnectable, IAsset, IGuid, ILabel, IPoll
    {
        public ICause Target { get; private set; }
        public Guid Guid { get; private set; }
        public string Label { get; private set; }

        public IBindableListRO<IConnection> Connections => connections;

        public IBindableParam<bool> EnabledParam => enabledPuller;
        public bool Enabled { get => EnabledParam.Value; set => EnabledParam.Value = value; }

        public AssetType AssetType => AssetType.Cause;

        public bool IsBound => Target != null;

        public IBindableListRO<IBindableParam> Settings => settings;

        private readonly BindableList<IBindableParam> settings = new();
        private readonly BindableList<Connection> connections = new();

        private readonly ParamSync<bool> enabledPuller;
        private ConnectionsUIBond connectionsUIBond;

        public BindableCause()
        {
            // The getter returns false while unbound, so polling before Bind does not throw. The
            // setter writes straight to Target, so it needs a bound cause.
            enabledPuller = new ParamSync<bool>(new PropertyWrapper<bool>(() => Target != null && Target.Enabled, b => Target.Enabled = b));
        }

        public void Bind(ICause cause)
        {
            Unbind();
            if (cause == null)
                return;

            Target = cause;
            Guid = Target.GuidInstance;
            Label = Target.Name;

            connections.Clear();
            // A new bond is created on every Bind and disposed in Unbind.
            connectionsUIBond = new ConnectionsUIBond(this, Target.Outputs, connections, false);
            // Fills settings with one sync per cause parameter and sets each one's axis-mapping
            // option through the callback.
            BindingMethods.CopyToParamSyncs<Param>(cause.GetParams(), settings,
                (param, options) => options.UseBuilderAxisMapping = ShouldUseBuilderAxisMapping(cause, param));

            PullConnections();
        }

        public void Unbind()
        {
            if (!IsBound)
                return;

            settings.Clear();
            Label = "";
            Guid = Guid.Empty;
            // The bond is disposed before Target is cleared.
            connectionsUIBond?.Dispose();
            Target = null;
        }

        public void Poll()
        {
            enabledPuller.Poll();
            UpdateBuilderAxisMapping();
            PullSettings();
            PullConnections();
        }

        private void UpdateBuilderAxisMapping()
        {
            if (Target == null)
                return;

            var parameters = Target.GetParams();
            // Pairs settings and parameters by index and stops at the shorter of the two lists.
            // The cast throws if a setting does not implement IBuilderAxisMappingOptions.
            for (var i = 0; i < settings.Count && i < parameters.Length; i++)
            {
                ((IBuilderAxisMappingOptions)settings[i]).UseBuilderAxisMapping = ShouldUseBuilderAxisMapping(Target, parameters[i]);
            }
        }

        /// <summary>
        /// Returns true only for a CauseTraitIs whose first parameter names a trait on its Spark
        /// that is a TraitRotation3D, and only for a Vector3 parameter of that cause. For such a
        /// cause, its Vector3 parameter gives true and a float parameter gives false.
        /// </summary>
        private static bool ShouldUseBuilderAxisMapping(ICause cause, IValueWrapper param)
        {
            if (cause is not CauseTraitIs)
                return false;

            // Assumes the cause has at least one parameter.
            var traitLabel = cause.GetParams()[0].GetValue<DynamicEnum>()?.Label;
            // If the cause's Spark is not a Spark, targetTrait is null and the result is false.
            var targetTrait = (cause.Spark as Spark)?.Traits.FindByLabel(traitLabel);

            return targetTrait is TraitRotation3D && param.WrappedType == typeof(Vector3);
        }

        public void PullSettings()
        {
            settings.PullElements();
        }

        public void PullConnections()
        {
        }
    }
}
