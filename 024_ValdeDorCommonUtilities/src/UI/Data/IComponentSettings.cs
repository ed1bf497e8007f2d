/*
 * Turns a scene component into a matching serializable settings object and back. Factory looks up
 * the component's exact runtime type in SupportedTypes and creates an empty settings object of the
 * paired class. The caller then calls Save to copy the component's values in. Later, Load or
 * LoadWithAssets writes those values onto a component of the same type. Implementations only fill
 * their fields in Save, so calling Load on an object that was neither saved nor deserialized
 * writes default values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing the settings of a <see cref="UnityEngine.Component"/> in a scene.
    /// </summary>
    public interface IComponentSettings
    {
        /// <summary>
        /// Obtains the type of this interface's implementation.
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// Parses a component for its data to store it within its interface implementation.
        /// </summary>
        /// <param name="component">Component containing the settings required to be stored.</param>
        void Save(UnityEngine.Component component);

        /// <summary>
        /// Synchronises the values between an existing component in a scene, with the stored values within this interface's implementation.<para />
        /// Run after <see cref="Save(UnityEngine.Component)"/> to store settings.
        /// </summary>
        /// <param name="component">Component which is the destination for the settings of this interface's implementation.</param>
        void Load(UnityEngine.Component component);

        /// <summary>
        /// Synchronises the values between an existing component in a scene as per <see cref="Load(UnityEngine.Component)"/>,
        /// but allows for the passing of bundled assets that the serialized object might reference.<para />
        /// Due to the original <see cref="ComponentSettings"/> class not being fully type safe,
        /// and due to the required existence of legacy settings assets it is not trivial to rename some overloaded classes,
        /// so this interface method is added to a similar effect.
        /// </summary>
        /// <param name="component">Component to modify</param>
        /// <param name="bundledAssets">Array of assets that have been loaded in a bundle containing the requisite assets</param>
        void LoadWithAssets(UnityEngine.Component component, string[] bundledAssets)
        {
            // The default body ignores bundledAssets and delegates to Load, so an implementation
            // that does not override it behaves exactly like Load.
            this.Load(component);
        }

        /// <summary>
        /// Reads an existing instance of <see cref="UnityEngine.Component"/>, and creates a new <see cref="IComponentSettings"/> object that
        /// represents it.<para />
        /// </summary>
        /// <param name="component">Component to be serialized into an <see cref="IComponentSettings"/> object.</param>
        /// <returns>New <see cref="IComponentSettings"/> object derived from an existing component.</returns>
        public static IComponentSettings Factory(UnityEngine.Component component)
        {
            // GetType returns the exact runtime class, and it throws if the component is null.
            var componentType = component.GetType();

            // IndexOf compares Type objects by equality, so a subclass of a listed type is not
            // found and yields -1.
            var index = SupportedTypes.IndexOf(componentType);

            // type is unsupported
            if (index < 0)
            {
                // For an interface type, default is null, so callers must check the result before
                // calling Save.
                return default;
            }

            // The case numbers are positions in SupportedTypes, so the two must stay in the same
            // order. A Button sits at index 16 and gets ButtonSettings; inserting a type earlier
            // in the list without renumbering here would pair every later type with the wrong
            // settings class. The discard arm returns null for an index that has no case.
            return index switch
            {
                0 => new TransformSettings(),
                1 => new RectTransformSettings(),
                2 => new TextMeshProUGUISettings(),
                3 => new ImageSettings(),
                4 => new ContentSizeFitterSettings(),
                5 => new VerticalLayoutGroupSettings(),
                6 => new HorizontalLayoutGroupSettings(),
                7 => new LayoutElementSettings(),
                8 => new FlowLayoutGroupSettings(),
                9 => new ToggleSettings(),
                10 => new RawImageSettings(),
                11 => new MaskSettings(),
                12 => new ScrollRectSettings(),
                13 => new ScrollBarSettings(),
                14 => new RectMask2DSettings(),
                15 => new ParticleSystemSettings(),
                16 => new ButtonSettings(),
                17 => new TMPDropdownSettings(),
                18 => new CanvasSettings(),
                19 => new GraphicRaycasterSettings(),
                _ => default
            };
        }

        /// <summary>
        /// List of supported <see cref="UnityEngine.Component"/> types
        /// </summary>
        static IReadOnlyList<Type> SupportedTypes = new List<Type>
        {
            typeof(Transform),
            typeof(RectTransform),
            typeof(TMPro.TextMeshProUGUI),
            typeof(UnityEngine.UI.Image),
            typeof(ContentSizeFitter),
            typeof(VerticalLayoutGroup),
            typeof(HorizontalLayoutGroup),
            typeof(LayoutElement),
            typeof(UnityEngine.UI.Extensions.FlowLayoutGroup),
            typeof(Toggle),
            typeof(RawImage),
            typeof(Mask),
            typeof(ScrollRect),
            typeof(Scrollbar),
            typeof(RectMask2D),
            typeof(ParticleSystem),
            typeof(Button),
            typeof(TMPro.TMP_Dropdown),
            typeof(Canvas),
            typeof(GraphicRaycaster),
        };
    }
}
