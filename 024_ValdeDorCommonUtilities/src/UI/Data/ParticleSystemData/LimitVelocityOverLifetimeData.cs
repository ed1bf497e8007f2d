/*
 * Serializable copy of the limit-velocity-over-lifetime module. It stores both the single limit
 * curve and the per-axis limitX, limitY and limitZ curves, each with its multiplier. It also keeps
 * drag, dampen, the drag-scaling flags, separateAxes and the simulation space. The constructor
 * captures all of them, and Load writes them back in the same order.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class LimitVelocityOverLifetimeData
    {
        /// <summary>
        /// Dampen is a plain float, unlike drag and the limits, which are curves.
        /// </summary>
        public float dampen;
        public MinMaxCurveData drag;
        public float dragMultiplier;
        public bool enabled;
        public MinMaxCurveData limit;
        public float limitMultiplier;
        public MinMaxCurveData limitX;
        public float limitXMultiplier;
        public MinMaxCurveData limitY;
        public float limitYMultiplier;
        public MinMaxCurveData limitZ;
        public float limitZMultiplier;
        public bool multiplyDragByParticleSize;
        public bool multiplyDragByParticleVelocity;
        /// <summary>
        /// Chooses whether the particle system uses limit or the per-axis limits. Both sets are
        /// kept, so switching this flag after Load still has values for the other mode.
        /// </summary>
        public bool separateAxes;
        public ParticleSystemSimulationSpace space;

        public LimitVelocityOverLifetimeData() { }

        public LimitVelocityOverLifetimeData(ParticleSystem.LimitVelocityOverLifetimeModule source)
        {
            this.dampen = source.dampen;
            this.drag = new MinMaxCurveData(source.drag);
            this.dragMultiplier = source.dragMultiplier;
            this.enabled = source.enabled;
            this.limit = new MinMaxCurveData(source.limit);
            this.limitMultiplier = source.limitMultiplier;
            this.limitX = new MinMaxCurveData(source.limitX);
            this.limitXMultiplier = source.limitXMultiplier;
            this.limitY = new MinMaxCurveData(source.limitY);
            this.limitYMultiplier = source.limitYMultiplier;
            this.limitZ = new MinMaxCurveData(source.limitZ);
            this.limitZMultiplier = source.limitZMultiplier;
            this.multiplyDragByParticleSize = source.multiplyDragByParticleSize;
            this.multiplyDragByParticleVelocity = source.multiplyDragByParticleVelocity;
            this.separateAxes = source.separateAxes;
            this.space = source.space;
        }

        public void Load(ParticleSystem.LimitVelocityOverLifetimeModule destination)
        {
            destination.dampen = this.dampen;
            destination.drag = this.drag.Convert();
            destination.dragMultiplier = this.dragMultiplier;
            destination.enabled = this.enabled;
            // Curves are assigned before their multipliers, so the stored multiplier is the last
            // value written for each pair.
            destination.limit = this.limit.Convert();
            destination.limitMultiplier = this.limitMultiplier;
            destination.limitX = this.limitX.Convert();
            destination.limitXMultiplier = this.limitXMultiplier;
            destination.limitY = this.limitY.Convert();
            destination.limitYMultiplier = this.limitYMultiplier;
            destination.limitZ = this.limitZ.Convert();
            destination.limitZMultiplier = this.limitZMultiplier;
            destination.multiplyDragByParticleSize = this.multiplyDragByParticleSize;
            destination.multiplyDragByParticleVelocity = this.multiplyDragByParticleVelocity;
            destination.separateAxes = this.separateAxes;
            destination.space = this.space;
        }
    }
}
