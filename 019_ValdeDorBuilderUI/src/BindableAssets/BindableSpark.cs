/*
 * Wraps a Spark model for the builder UI. Its cause and effect instances are mirrored as wrappers
 * taken from NodeGraph.UILists, and each wrapper is projected again into a parameter entry. The
 * spark's traits are exposed as settings, and it has fixed input and output sockets. All binders
 * are wired once in the constructor with pulls that read Target lazily. Bind therefore only sets
 * Target and polls, and Unbind clears Target and polls to empty the lists. Poll must be called
 * again to pick up later model changes.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class BindableSpark : IBind<Spark>, ISettings, IConnectable, IPoll
    {
        public Spark Target { get; private set; }

        /// <summary>
        /// Filled from the spark's traits by CopyToParamSyncs in Bind and cleared in Unbind;
        /// PullSettings refreshes the entries in place.
        /// </summary>
        private readonly BindableList<IBindableParam> settings = new();

        private readonly ListBinder<ICause, BindableCause> causes;
        private readonly ListBinder<IEffect, BindableEffect> effects;

        /// <summary>
        /// Chained onto the causes and effects binders, so each wrapper that enters or leaves those
        /// lists gets or loses a matching parameter entry.
        /// </summary>
        private readonly ListBinder<BindableCause, IBindableParam> causesAsParams;
        private readonly ListBinder<BindableEffect, IBindableParam> effectsAsParams;

        public Guid Guid { get; private set; }

        public string Label => Target == null ? "" : Target.NameInstance;

        public IBindableListRO<IConnection> Connections { get; }
        public IBindableListRO<IBindableParam> Settings => settings;

        public IBindableListRO<BindableCause> Causes => causes;
        public IBindableListRO<BindableEffect> Effects => effects;
        public IBindableListRO<IBindableParam> CausesAsParams => causesAsParams;
        public IBindableListRO<IBindableParam> EffectsAsParams => effectsAsParams;

        public Connection Input { get; }
        public Connection Output { get; }

        public AssetType AssetType => AssetType.Spark;

        public BindableSpark()
        {
            // When a cause leaves the list, its wrapper is removed from the UILists cache before
            // it is unbound.
            causes = new ListBinder<ICause, BindableCause>(
                NodeGraph.UILists.GetBindableCause,
                (_, bindableCause) =>
                {
                    NodeGraph.UILists.RemoveBindableCause(bindableCause);
                    bindableCause.Unbind();
                }, null);
            // With no target the pull yields an empty array, so a poll then removes every cause
            // through the removal callback above.
            causes.Bind(new ListPull<ICause>(() => Target != null ? Target.CauseInstances : Array.Empty<ICause>()));

            causesAsParams = new ListBinder<BindableCause, IBindableParam>(element => new BindableParam<ISettings>(element.Label, element), null, null);
            causesAsParams.Bind(causes);

            effects = new ListBinder<IEffect, BindableEffect>(
                NodeGraph.UILists.GetBindableEffect,
                (_, bindableEffect) =>
                {
                    NodeGraph.UILists.RemoveBindableEffect(bindableEffect);
                    bindableEffect.Unbind();
                }, null);
            effects.Bind(new ListPull<IEffect>(() => Target != null ? Target.EffectInstances : Array.Empty<IEffect>()));

            // Unlike causes, each effect entry requests a SettingsEnabledControl from the
            // ParamControlPrefabRefs singleton as its UI control.
            effectsAsParams = new ListBinder<BindableEffect, IBindableParam>(element =>
            {
                var binder = new BindableParam<ISettings>(element.Label, element);
                SingletonScriptableObject<ParamControlPrefabRefs>.Instance
                    .SetUIControlOverride<SettingsEnabledControl>(binder);
                return binder;
            }, null, null);
            effectsAsParams.Bind(effects);

            // Both sockets carry the Spark type, so Connection.IsValidConnection lets them link
            // only to sockets whose owner type includes Spark and whose own type includes Spark.
            Input = new Connection(this, AssetType.Spark, true);
            Output = new Connection(this, AssetType.Spark, false);
            Connections = new BindableList<IConnection>
            {
                Input,
                Output
            };
        }

        public void Bind(Spark spark)
        {
            // Unbinding first drops the previous spark's settings and socket links; a null spark
            // then leaves this wrapper unbound.
            Unbind();

            if (spark == null)
                return;

            Target = spark;
            Guid = spark.GuidInstance;

            // The binders' targets are the lazy pulls, so polling them here reads the new spark's
            // cause and effect instances.
            if (causes.Target is IPoll causesPoll)
                causesPoll.Poll();

            if (effects.Target is IPoll effectsPoll)
                effectsPoll.Poll();

            spark.Traits.CopyToParamSyncs(settings);
        }

        public void Unbind()
        {
            if (Target == null)
                return;

            // Clears only this spark's own socket lists; sockets of other nodes are not touched
            // here.
            settings.Clear();

            Input.Clear();
            Output.Clear();

            Guid = Guid.Empty;
            Target = null;

            // The pulls read Target lazily, so polling now empties causes and effects while the
            // binders stay attached for the next Bind.
            causes.Poll();
            effects.Poll();
        }

        public void Poll()
        {
            PullSettings();
            PullBehaviors();
        }

        public void PullSettings()
        {
            settings.PullElements();
        }

        public void PullBehaviors()
        {
            causes.Poll();
            effects.Poll();
        }

        /// <summary>
        /// Links another spark to this one. If each side has a socket with a pending
        /// ConnectionRequested, those two sockets are linked both ways. Otherwise this Input is
        /// linked to the other's Output. That second link is skipped when this Output already holds
        /// the other's Input, so the pair never feeds each other in both directions.
        /// </summary>
        private void AddConnectedSpark(object sender, BindableListEventArgs e)
        {
            var connectedSpark = NodeGraph.UILists.GetBindableSpark(e.GetElement<Spark>());
            // Find returns the first socket with a request set; the cast yields null when none is
            // found, which sends control to the default link below.
            var inputSocket = Connections.Find(c => c.ConnectionRequested != null) as Connection;
            var outputSocket = connectedSpark.Connections.Find(c => c.ConnectionRequested != null) as Connection;
            if (inputSocket != null && outputSocket != null)
            {
                inputSocket.Add(outputSocket);
                outputSocket.Add(inputSocket);
                return;
            }

            if (Output.Contains(connectedSpark.Input))
                return;

            Input.Add(connectedSpark.Output);
            connectedSpark.Output.Add(Input);
        }

        /// <summary>
        /// Unlinks every pairing between any socket of this spark and any socket of the other
        /// spark. Only this spark's lists are edited, and nothing happens when UILists has no
        /// wrapper for the element.
        /// </summary>
        private void RemoveConnectedSpark(object sender, BindableListEventArgs e)
        {
            var connectedSpark = NodeGraph.UILists.GetBindableSpark(e.GetElement<Spark>());

            if (connectedSpark == null)
                return;

            foreach (Connection thisPort in Connections)
            foreach (Connection otherPort in connectedSpark.Connections)
                thisPort.Remove(otherPort);
        }

        public override string ToString()
        {
            // Label is empty while unbound, so an unbound wrapper prints the default object text.
            if (!string.IsNullOrEmpty(Label))
                return Label;

            return base.ToString();
        }
    }
}
