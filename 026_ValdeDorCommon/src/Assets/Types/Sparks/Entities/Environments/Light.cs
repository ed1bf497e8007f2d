/*
 * Light wraps the single Unity light found under the actor and publishes its colour temperature,
 * intensity, type, spot angles and range as traits. The getters and setters of these traits read
 * and write that component directly. Setup raises the default altitude, turns the light into a
 * soft-shadowed point light and hides scaling. Choosing the spot type reveals the spot-only traits
 * and rotation. Switching back hides them again and zeroes the rotation.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Architecture.Entities;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Utilities;
    using System;
    using UnityEngine;
    using Object = UnityEngine.Object;

    public class Light : Environment
    {
        private UnityEngine.Light _light;
        private TraitAnonymous<float> _traitSizeInner;
        private TraitAnonymous<float> _traitSizeOuter;
        private TraitAnonymous<float> _traitRange;

        protected override void Initialize()
        {
            base.Initialize();

            GetTrait<TraitAltitude>().SetValue(2.5f);

            var lights = Actor.GetCandidateComponentsInChildren<UnityEngine.Light>();
            // Only one light is accepted. With none or with several, an error is logged and no
            // component is configured.
            if (lights.Length == 0)
                Debug.LogError("Failed to locate light source for 'Light'");
            else if (lights.Length == 1)
            {
                _light = lights[0];

                _light.intensity = 5f;
                _light.useColorTemperature = true;
                _light.shadows = LightShadows.Soft;
                _light.type = UnityEngine.LightType.Point;
            }
            else
                Debug.LogError("Located multiple light sources within 'Light'");

            // These traits hold no value of their own. Each getter and setter goes straight to the
            // light component, so the trait shows the component's current state.
            AddTrait(typeof(Light), new TraitAnonymous<float>("Color Temp. (1,500K - 20,000K)", GetColor, SetColor, 0));
            AddTrait(typeof(Light), new TraitAnonymous<float>("Intensity", GetIntensity, SetIntensity, 0));
            AddTrait(typeof(Light), new TraitAnonymous<LightType>("Type", GetType, SetType, LightType.Point));

            // The spot-only traits are kept in fields so that SetType can show or hide them later.
            _traitSizeInner = new TraitAnonymous<float>("Size Inner", GetSizeInner, SetSizeInner, 0);
            _traitSizeOuter = new TraitAnonymous<float>("Size Outer", GetSizeOuter, SetSizeOuter, 0);
            _traitRange = new TraitAnonymous<float>("Range", GetRange, SetRange, 0);

            AddTrait(typeof(Light), _traitSizeInner);
            AddTrait(typeof(Light), _traitSizeOuter);
            AddTrait(typeof(Light), _traitRange);

            // They start hidden because setup configures a point light.
            _traitSizeInner.IsVisible = false;
            _traitSizeOuter.IsVisible = false;
            _traitRange.IsVisible = false;

            GetTrait<TraitScale3D>().IsVisible = false;

            // Turn off scale
            RemoveEffectDefinition<Elements.Libraries.Effects.EffectScale>();
        }

        private enum LightType
        {
            Point = 0,
            Spot = 1,
        }

        private float GetColor() => _light.colorTemperature;
        /// <summary>
        /// Input is clamped to the 1500–20000 kelvin range named in the trait label, so 25000 is
        /// stored as 20000.
        /// </summary>
        private void SetColor(float val) => _light.colorTemperature = Mathf.Clamp(val, 1500, 20000);

        private float GetIntensity() => _light.intensity;
        private void SetIntensity(float val) => _light.intensity = val;

        /// <summary>
        /// Any Unity light type other than Spot, Directional for example, is reported as Point.
        /// </summary>
        private LightType GetType() => _light.type switch
        {
            UnityEngine.LightType.Spot => LightType.Spot,
            _ => LightType.Point
        };
        /// <summary>
        /// Besides changing the light, this toggles the spot-only traits and rotation, and resets
        /// rotation to zero for point lights.
        /// </summary>
        private void SetType(LightType type)
        {
            _traitSizeInner.IsVisible = type == LightType.Spot;
            _traitSizeOuter.IsVisible = type == LightType.Spot;
            _traitRange.IsVisible = type == LightType.Spot;

            var traitRotation3D = GetTrait<TraitRotation3D>();

            traitRotation3D.IsVisible = type == LightType.Spot;

            if (type != LightType.Spot)
                traitRotation3D.SetValue(Vector3.zero);

            _light.type = type switch
            {
                LightType.Point => UnityEngine.LightType.Point,
                LightType.Spot => UnityEngine.LightType.Spot,
                _ => UnityEngine.LightType.Point
            };
        }

        private float GetSizeInner() => _light.innerSpotAngle;
        private void SetSizeInner(float value) => _light.innerSpotAngle = value;

        private float GetSizeOuter() => _light.spotAngle;
        private void SetSizeOuter(float value) => _light.spotAngle = value;

        private float GetRange() => _light.range;
        private void SetRange(float value) => _light.range = value;
    }
}
