/*
 * Serializable copy of a Unity particle system's velocity-over-lifetime module. The module
 * constructor reads each curve into a MinMaxCurveData together with its multiplier and the
 * simulation space, and Load writes the same values back. The fields and the two methods follow
 * the same order, so a property added to one should be added to both. Unity's module structs act
 * on their particle system, so Load changes the system even though it receives the module by
 * value.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [System.Serializable]
    public class VelocityOverLifetimeData
    {
        /// <summary>
        /// Whether the module affects particles.
        /// </summary>
        public bool enabled;
        /// <summary>
        /// Orbital center offset curves per axis; each curve is stored next to its multiplier,
        /// matching the module's paired properties.
        /// </summary>
        public MinMaxCurveData orbitalOffsetX;
        public float orbitalOffsetXMultiplier;
        public MinMaxCurveData orbitalOffsetY;
        public float orbitalOffsetYMultiplier;
        public MinMaxCurveData orbitalOffsetZ;
        public float orbitalOffsetZMultiplier;
        /// <summary>
        /// Orbital velocity curves per axis, each with its multiplier.
        /// </summary>
        public MinMaxCurveData orbitalX;
        public float orbitalXMultiplier;
        public MinMaxCurveData orbitalY;
        public float orbitalYMultiplier;
        public MinMaxCurveData orbitalZ;
        public float orbitalZMultiplier;
        /// <summary>
        /// Radial velocity curve and multiplier.
        /// </summary>
        public MinMaxCurveData radial;
        public float radialMultiplier;
        /// <summary>
        /// Simulation space in which the linear x, y and z velocities are applied.
        /// </summary>
        public ParticleSystemSimulationSpace space;
        /// <summary>
        /// Speed modifier curve and multiplier.
        /// </summary>
        public MinMaxCurveData speedModifier;
        public float speedModifierMultiplier;
        /// <summary>
        /// Linear velocity curves per axis, each with its multiplier.
        /// </summary>
        public MinMaxCurveData x;
        public float xMultiplier;
        public MinMaxCurveData y;
        public float yMultiplier;
        public MinMaxCurveData z;
        public float zMultiplier;

        /// <summary>
        /// Leaves every field at its default, with no curve data, until the fields are assigned or
        /// filled by deserialization.
        /// </summary>
        public VelocityOverLifetimeData() { }
        public VelocityOverLifetimeData(ParticleSystem.VelocityOverLifetimeModule s)
        {
            enabled = s.enabled;
            // Each curve is captured as a new MinMaxCurveData built from the module's curve, so
            // later edits to this data do not reach the module until Load.
            orbitalOffsetX = new(s.orbitalOffsetX);
            orbitalOffsetXMultiplier = s.orbitalOffsetXMultiplier;
            orbitalOffsetY = new(s.orbitalOffsetY);
            orbitalOffsetYMultiplier = s.orbitalOffsetYMultiplier;
            orbitalOffsetZ = new(s.orbitalOffsetZ);
            orbitalOffsetZMultiplier = s.orbitalOffsetZMultiplier;
            orbitalX = new(s.orbitalX);
            orbitalXMultiplier = s.orbitalXMultiplier;
            orbitalY = new(s.orbitalY);
            orbitalYMultiplier = s.orbitalYMultiplier;
            orbitalZ = new(s.orbitalZ);
            orbitalZMultiplier = s.orbitalZMultiplier;
            radial = new(s.radial);
            radialMultiplier = s.radialMultiplier;
            space = s.space;
            speedModifier = new(s.speedModifier);
            speedModifierMultiplier = s.speedModifierMultiplier;
            x = new(s.x);
            xMultiplier = s.xMultiplier;
            y = new(s.y);
            yMultiplier = s.yMultiplier;
            z = new(s.z);
            zMultiplier = s.zMultiplier;
        }
        /// <summary>
        /// Each curve is turned back into a module curve with Convert before assignment, and each
        /// multiplier is written after its curve, so the stored multiplier is the last value the
        /// module receives for that axis.
        /// </summary>
        public void Load(ParticleSystem.VelocityOverLifetimeModule s)
        {
            s.enabled = enabled;
            s.orbitalOffsetX = orbitalOffsetX.Convert();
            s.orbitalOffsetXMultiplier = orbitalOffsetXMultiplier;
            s.orbitalOffsetY = orbitalOffsetY.Convert();
            s.orbitalOffsetYMultiplier = orbitalOffsetYMultiplier;
            s.orbitalOffsetZ = orbitalOffsetZ.Convert();
            s.orbitalOffsetZMultiplier = orbitalOffsetZMultiplier;
            s.orbitalX = orbitalX.Convert();
            s.orbitalXMultiplier = orbitalXMultiplier;
            s.orbitalY = orbitalY.Convert();
            s.orbitalYMultiplier = orbitalYMultiplier;
            s.orbitalZ = orbitalZ.Convert();
            s.orbitalZMultiplier = orbitalZMultiplier;
            s.radial = radial.Convert();
            s.radialMultiplier = radialMultiplier;
            s.space = space;
            s.speedModifier = speedModifier.Convert();
            s.speedModifierMultiplier = speedModifierMultiplier;
            s.x = x.Convert();
            s.xMultiplier = xMultiplier;
            s.y = y.Convert();
            s.yMultiplier = yMultiplier;
            s.z = z.Convert();
            s.zMultiplier = zMultiplier;
        }
    }
}
