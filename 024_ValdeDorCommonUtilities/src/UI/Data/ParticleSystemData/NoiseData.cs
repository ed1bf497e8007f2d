/*
 * Captures a particle system's noise module into a serializable object and restores it. The
 * NoiseModule constructor reads each setting from a live module and wraps curve-valued settings,
 * such as strength, scroll speed and the remap curves, in MinMaxCurveData. Load writes them back,
 * converting each curve through Convert. Both methods follow one field list in one order, so a
 * setting added to one must be added to the other.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class NoiseData
    {
        public bool damping;
        /// <summary>
        /// enabled is captured and restored like any other setting, so Load can switch the noise
        /// module on or off on the destination system.
        /// </summary>
        public bool enabled;
        public float frequency;
        public int octaveCount;
        public float octaveMultiplier;
        public float octaveScale;
        public MinMaxCurveData positionAmount;
        public ParticleSystemNoiseQuality quality;
        public MinMaxCurveData remap;
        public bool remapEnabled;
        public float remapMultiplier;
        public MinMaxCurveData remapX;
        public float remapXMultiplier;
        public MinMaxCurveData remapY;
        public float remapYMultiplier;
        public MinMaxCurveData remapZ;
        public float remapZMultiplier;
        public MinMaxCurveData rotationAmount;
        public MinMaxCurveData scrollSpeed;
        public float scrollSpeedMultiplier;
        public bool separateAxes;
        public MinMaxCurveData sizeAmount;
        public MinMaxCurveData strength;
        public float strengthMultiplier;
        public MinMaxCurveData strengthX;
        public float strengthXMultiplier;
        public MinMaxCurveData strengthY;
        public float strengthYMultiplier;
        public MinMaxCurveData strengthZ;
        public float strengthZMultiplier;

        /// <summary>
        /// Leaves all MinMaxCurveData fields null. Load calls Convert on each of them, so they must
        /// be filled first.
        /// </summary>
        public NoiseData()
        {
        }

        /// <summary>
        /// NoiseModule is a struct handle, so reading from this copy reads the system's live noise
        /// settings.
        /// </summary>
        public NoiseData(ParticleSystem.NoiseModule source )
        {
            this.damping = source.damping;
            this.enabled = source.enabled;
            this.frequency = source.frequency;
            this.octaveCount = source.octaveCount;
            this.octaveMultiplier = source.octaveMultiplier;
            this.octaveScale = source.octaveScale;
            this.positionAmount = new MinMaxCurveData(source.positionAmount);
            this.quality = source.quality;
            // remap and its X, Y and Z variants are captured together with remapEnabled, which
            // decides whether the module applies them. With separateAxes set, the per-axis curves
            // are the ones used; otherwise the single curve is used.
            this.remap = new MinMaxCurveData(source.remap);
            this.remapEnabled = source.remapEnabled;
            this.remapMultiplier = source.remapMultiplier;
            this.remapX = new MinMaxCurveData(source.remapX);
            this.remapXMultiplier = source.remapXMultiplier;
            this.remapY = new MinMaxCurveData(source.remapY);
            this.remapYMultiplier = source.remapYMultiplier;
            this.remapZ = new MinMaxCurveData(source.remapZ);
            this.remapZMultiplier = source.remapZMultiplier;
            this.rotationAmount = new MinMaxCurveData(source.rotationAmount);
            this.scrollSpeed = new MinMaxCurveData(source.scrollSpeed);
            this.scrollSpeedMultiplier = source.scrollSpeedMultiplier;
            this.separateAxes = source.separateAxes;
            this.sizeAmount = new MinMaxCurveData(source.sizeAmount);
            // Both the combined strength and the per-axis strengths are kept regardless of
            // separateAxes, so changing that flag after a round trip still finds values for either
            // layout.
            this.strength = new MinMaxCurveData(source.strength);
            this.strengthMultiplier = source.strengthMultiplier;
            this.strengthX = new MinMaxCurveData(source.strengthX);
            this.strengthXMultiplier = source.strengthXMultiplier;
            this.strengthY = new MinMaxCurveData(source.strengthY);
            this.strengthYMultiplier = source.strengthYMultiplier;
            this.strengthZ = new MinMaxCurveData(source.strengthZ);
            this.strengthZMultiplier = source.strengthZMultiplier;
        }

        /// <summary>
        /// Assignments land on the particle system because NoiseModule is a handle. Each curve is
        /// set before its multiplier, so the stored multiplier is set last. If any curve field is
        /// null, Convert throws and the settings already written stay changed.
        /// </summary>
        public void Load(ParticleSystem.NoiseModule destination)
        {
            destination.damping = this.damping;
            destination.enabled = this.enabled;
            destination.frequency = this.frequency;
            destination.octaveCount = this.octaveCount;
            destination.octaveMultiplier = this.octaveMultiplier;
            destination.octaveScale = this.octaveScale;
            // No multiplier is stored for positionAmount, rotationAmount or sizeAmount, so their
            // scale comes only from the curve data itself.
            destination.positionAmount = this.positionAmount.Convert();
            destination.quality = this.quality;
            destination.remap = this.remap.Convert();
            destination.remapEnabled = this.remapEnabled;
            destination.remapMultiplier = this.remapMultiplier;
            destination.remapX = this.remapX.Convert();
            destination.remapXMultiplier = this.remapXMultiplier;
            destination.remapY = this.remapY.Convert();
            destination.remapYMultiplier = this.remapYMultiplier;
            destination.remapZ = this.remapZ.Convert();
            destination.remapZMultiplier = this.remapZMultiplier;
            destination.rotationAmount = this.rotationAmount.Convert();
            destination.scrollSpeed = this.scrollSpeed.Convert();
            destination.scrollSpeedMultiplier = this.scrollSpeedMultiplier;
            destination.separateAxes = this.separateAxes;
            destination.sizeAmount = this.sizeAmount.Convert();
            destination.strength = this.strength.Convert();
            destination.strengthMultiplier = this.strengthMultiplier;
            destination.strengthX = this.strengthX.Convert();
            destination.strengthXMultiplier = this.strengthXMultiplier;
            destination.strengthY = this.strengthY.Convert();
            destination.strengthYMultiplier = this.strengthYMultiplier;
            destination.strengthZ = this.strengthZ.Convert();
            destination.strengthZMultiplier = this.strengthZMultiplier;
        }
    }
}
