/*
 * Wraps one effect for the builder UI, turning its parameters into bindable settings, exposing one
 * input connection and an enabled flag that reads and writes the effect. Bind always unbinds
 * first, then copies the parameters and adds extras for certain effect types: a speed validation
 * label for moves, chapter error refreshes for chapter modifiers, and an offset action for
 * attachments. Poll is expected to run repeatedly while bound, pulling the enabled state and
 * setting values and re-evaluating per-parameter axis options and whether the offset action is
 * shown. Unbind detaches every handler Bind attached and clears the shared lists.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using ValdeDor.Builder.Utilities;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class BindableEffect : IBind<IEffect>, IBind, IConnectable, IAsset, IGuid, ILabel, IPoll, ISettings, INotifyEnabled, IEnabled
    {
        private readonly BindableList<IBindableParam> settings = new();
        private readonly BindableList<Connection> connections = new();

        public IEffect Target { get; private set; }

        public Guid Guid { get; private set; }
        public string Label { get; private set; }

        /// <summary>
        /// The last connection serves as the input; Bind clears the list and adds one
        /// Behavior-typed connection, so while bound this is that entry.
        /// </summary>
        public Connection Input => connections.Count > 0 ? connections[^1] : null;
        public IBindableListRO<IConnection> Connections => connections;

        private readonly ParamSync<bool> enabledPuller;
        public IBindableParam<bool> EnabledParam => enabledPuller;
        public bool Enabled { get => EnabledParam.Value; set => EnabledParam.Value = value; }
        public IBindableListRO<IBindableParam> Settings => settings;

        public AssetType AssetType => AssetType.Effect;

        public bool IsBound => Target != null;

        BindableParam<Action> _calculateCurrentOffsetAction;
        BindableParam<string> _moveSpeedMessage;
        IBindableParam _chapterSetting;
        IBindableParam _attachTypeSetting;
        IBindableParam _parentSetting;
        ConnectionsUIBond connectionsUIBond;

        public BindableEffect()
        {
            // The getter yields false while unbound instead of dereferencing a null target; the
            // setter writes straight to the bound effect.
            enabledPuller = new ParamSync<bool>(new PropertyWrapper<bool>(
                () => Target is { Enabled: var getEnabled } && getEnabled,
                b => Target.Enabled = b));
        }

        public void Bind(IEffect effect)
        {
            // Unbinding first detaches the handlers and UI bond of any previous effect, so
            // rebinding never leaves stale subscriptions; a null effect just leaves this unbound.
            Unbind();
            if (effect is null)
                return;

            Target = effect;
            Guid = Target.GuidInstance;
            Label = ((IName)Target).Name;

            {
                connections.Clear();
                connections.Add(new Connection(this, AssetType.Behavior, true));
                // The bond ties the effect's outputs to this connection list and is disposed again
                // in Unbind.
                connectionsUIBond = new ConnectionsUIBond(this, effect.Outputs, connections, true);
            }

            // Each synced setting gets its axis mapping and colour flags at creation; the cast
            // means every option object must also implement the colour interface.
            effect.GetParams().CopyToParamSyncs(settings, (param, options) =>
            {
                options.UseBuilderAxisMapping = ShouldUseBuilderAxisMapping(effect, param);
                ((IBuilderAxisColorOptions)options).UseBuilderAxisColors = ShouldUseBuilderAxisColors(effect, param);
            });
            if (effect is EffectMove effectMove)
            {
                // The message label is shown only when the move reports a non-empty message,
                // rendered through a label control override, and appended after the parameter
                // settings.
                _moveSpeedMessage = new BindableParam<string>("", effectMove.SpeedValidationMessage)
                {
                    IsVisible = !string.IsNullOrEmpty(effectMove.SpeedValidationMessage)
                };
                SingletonScriptableObject<ParamControlPrefabRefs>.Instance.SetUIControlOverride<LabelControl>(_moveSpeedMessage);
                settings.Add(_moveSpeedMessage);
                effectMove.SpeedValidationChanged += OnMoveSpeedValidationChanged;
            }
            if (effect is ModifierChangeChapter)
            {
                // The first setting is taken as the chapter target; refreshing immediately makes
                // chapter start errors reflect the newly bound modifier before any edit.
                _chapterSetting = settings[0];
                _chapterSetting.Mutated += OnChapterTargetChanged;
                
                OnChapterTargetChanged(null, EventArgs.Empty);
            }
            if (effect is ModifierStarted)
            {
                BehaviorGraphValidation.RefreshChapterStartErrors(AssetCache.Instance.SelectedChapter);
            }
            if (effect is EffectAttachOn attachOn)
            {
                // The action is created but not added here; the visibility update adds it only
                // while the attachment can calculate an offset, and changes to the first two
                // settings (attach type and parent) re-check that.
                _calculateCurrentOffsetAction = new BindableParam<Action>("Calculate Current\nOffset", () => CalculateCurrentOffset(attachOn));
                _attachTypeSetting = settings[0];
                _parentSetting = settings[1];
                _attachTypeSetting.Mutated += OnAttachConfigurationChanged;
                _parentSetting.Mutated += OnAttachConfigurationChanged;
                UpdateCalculateCurrentOffsetVisibility();
            }
        }

        public void Unbind()
        {
            if (!IsBound)
                return;

            // The target is cast back to a move to remove the handler, and the label override is
            // released so it does not outlive this binding.
            if (Target is EffectMove)
            {
                if (_moveSpeedMessage is not null)
                {
                    ((EffectMove)Target).SpeedValidationChanged -= OnMoveSpeedValidationChanged;
                    SingletonScriptableObject<ParamControlPrefabRefs>.Instance.RemoveUIControlOverride(_moveSpeedMessage);
                    _moveSpeedMessage = null;
                }
            }
            if (_chapterSetting != null)
            {
                _chapterSetting.Mutated -= OnChapterTargetChanged;
                _chapterSetting = null;
            }
            if (_attachTypeSetting is not null)
            {
                _attachTypeSetting.Mutated -= OnAttachConfigurationChanged;
                _attachTypeSetting = null;
            }
            if (_parentSetting is not null)
            {
                _parentSetting.Mutated -= OnAttachConfigurationChanged;
                _parentSetting = null;
            }

            settings.Clear();
            _calculateCurrentOffsetAction = null;
            Input.Clear();

            Label = "";
            Guid = Guid.Empty;
            connectionsUIBond?.Dispose();
            Target = null;
        }

        /// <summary>
        /// Enabled state is pulled first, then axis options and the offset action entry are
        /// updated, and only then are setting values pulled from the effect.
        /// </summary>
        public void Poll()
        {
            enabledPuller.Poll();
            UpdateBuilderAxisOptions();
            UpdateCalculateCurrentOffsetVisibility();
            settings.PullElements();
        }

        void UpdateCalculateCurrentOffsetVisibility()
        {
            if (_calculateCurrentOffsetAction is null)
                return;

            // Adding or removing happens only when the state differs from list membership, so
            // calling this on every poll does not duplicate or churn the entry.
            bool canCalculateCurrentOffset = Target is EffectAttachOn { CanCalculateCurrentOffset: true };
            bool hasCalculateCurrentOffset = settings.Contains(_calculateCurrentOffsetAction);

            if (canCalculateCurrentOffset && !hasCalculateCurrentOffset)
            {
                settings.Add(_calculateCurrentOffsetAction);
            }
            else if (!canCalculateCurrentOffset && hasCalculateCurrentOffset)
            {
                settings.Remove(_calculateCurrentOffsetAction);
            }
        }

        void OnChapterTargetChanged(object sender, EventArgs args)
        {
            BehaviorGraphValidation.RefreshChapterStartErrors(AssetCache.Instance.SelectedChapter);
        }

        void OnMoveSpeedValidationChanged()
        {
            if (Target is EffectMove effectMove && _moveSpeedMessage is not null)
            {
                _moveSpeedMessage.IsVisible = !string.IsNullOrEmpty(effectMove.SpeedValidationMessage);
                _moveSpeedMessage.Value = effectMove.SpeedValidationMessage;
            }
        }

        void OnAttachConfigurationChanged(object sender, EventArgs args)
        {
            UpdateCalculateCurrentOffsetVisibility();
        }

        /// <summary>
        /// Settings 2 and 3 are treated as the position and rotation Vector3 values; nothing
        /// changes if the calculation fails or both values already match.
        /// </summary>
        void CalculateCurrentOffset(EffectAttachOn attachOn)
        {
            if (!attachOn.TryCalculateCurrentOffset(out var position, out var rotation))
                return;

            var positionSetting = settings[2];
            var rotationSetting = settings[3];
            var previousPosition = positionSetting.GetValue<UnityEngine.Vector3>();
            var previousRotation = rotationSetting.GetValue<UnityEngine.Vector3>();
            if (previousPosition == position && previousRotation == rotation)
                return;

            positionSetting.SetValue(position);
            rotationSetting.SetValue(rotation);
            // Both writes go into one undo entry, so undoing restores position and rotation
            // together through the same setters.
            UndoManager.RecordChange("Calculate Current Offset",
                new ModifyValueCommand<UnityEngine.Vector3>(
                    previousPosition,
                    position,
                    value => positionSetting.SetValue(value)),
                new ModifyValueCommand<UnityEngine.Vector3>(
                    previousRotation,
                    rotation,
                    value => rotationSetting.SetValue(value)));
        }

        void UpdateBuilderAxisOptions()
        {
            if (Target is null)
                return;

            var parameters = Target.GetParams();
            // Bounding by both lengths skips extras appended after the parameters, such as the
            // speed label or offset action, which may not support the axis option casts.
            int count = Math.Min(settings.Count, parameters.Length);

            for (int i = 0; i < count; ++i)
            {
                var options = (IBuilderAxisMappingOptions)settings[i];
                options.UseBuilderAxisMapping = ShouldUseBuilderAxisMapping(Target, parameters[i]);
                ((IBuilderAxisColorOptions)options).UseBuilderAxisColors = ShouldUseBuilderAxisColors(Target, parameters[i]);
            }
        }

        /// <summary>
        /// Vector3 parameters of rotate, clone and attach effects and Scale3 parameters of scale
        /// effects use axis mapping; modify and trait-check effects depend on the trait they
        /// select.
        /// </summary>
        static bool ShouldUseBuilderAxisMapping(IEffect effect, IValueWrapper param)
        {
            return effect switch
            {
                EffectRotate or EffectClone or EffectAttachOn => param.WrappedType == typeof(UnityEngine.Vector3),
                EffectScale => param.WrappedType == typeof(ValdeDor.Common.Architecture.Components.Scale3),
                EffectModify or EffectIfTraitIs => IsSelectedTraitMapped(effect, param),
                _ => false,
            };
        }

        static bool IsSelectedTraitMapped(IBehavior behavior, IValueWrapper param)
        {
            // The first parameter must be a DynamicEnum naming a trait; its label is looked up
            // among the spark's traits, and anything other than a 3D rotation or scale trait, or a
            // spark that is not a Spark, yields false.
            var parameters = behavior.GetParams();
            if (parameters.Length == 0 || parameters[0].WrappedType != typeof(DynamicEnum))
                return false;

            DynamicEnum selectedValue = parameters[0].GetValue<DynamicEnum>();
            ITrait trait = behavior.Spark is ValdeDor.Common.Assets.Types.Sparks.Spark sparkWithTraits
                ? sparkWithTraits.Traits.FindByLabel(selectedValue?.Label)
                : null;
            return trait switch
            {
                TraitRotation3D => param.WrappedType == typeof(UnityEngine.Vector3),
                TraitScale3D => param.WrappedType == typeof(ValdeDor.Common.Architecture.Components.Scale3),
                _ => false
            };
        }

        /// <summary>
        /// Move effects colour only their parameters at indices 1 and 3; rotate and attach effects
        /// colour every Vector3 parameter.
        /// </summary>
        static bool ShouldUseBuilderAxisColors(IEffect effect, IValueWrapper param)
        {
            return effect switch
            {
                EffectMove => IsParamAtIndex(effect, param, 1) || IsParamAtIndex(effect, param, 3),
                EffectRotate or EffectAttachOn => param.WrappedType == typeof(UnityEngine.Vector3),
                _ => false
            };
        }

        static bool IsParamAtIndex(IBehavior behavior, IValueWrapper param, int index)
        {
            var parameters = behavior.GetParams();
            // Parameters are compared by reference, so a match needs GetParams to return the same
            // wrapper objects each call; the length check means index 3 on a three-parameter
            // effect returns false.
            return index < parameters.Length && parameters[index] == param;
        }
    }
}
