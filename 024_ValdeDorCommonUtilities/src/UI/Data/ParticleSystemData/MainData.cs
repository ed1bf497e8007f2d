/*
 * Captures the main module of a Unity particle system into a serializable object and writes it
 * back. The MainModule constructor reads each listed setting from a live module. It turns
 * curve-valued settings into MinMaxCurveData, the start colour into MinMaxGradientData, and
 * vectors into Vector3Data or Vector2Data. Load reverses each step through Convert and the vector
 * conversions. Both methods touch the same properties in the same order, so a field added to one
 * must be added to the other or it will not survive a round trip.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    /// <summary>
    /// Plain public fields marked [Serializable] let Unity's serializer store an instance. Enum and
    /// scalar settings are held as the module's own types; only curves, gradients and vectors go
    /// through the Data wrappers.
    /// </summary>
    [Serializable]
    public class MainData
    {
        public ParticleSystemCullingMode cullingMode;
        public float duration;
        public Vector3Data emitterVelocity;
        public ParticleSystemEmitterVelocityMode emitterVelocityMode;
        public float flipRotation;
        public MinMaxCurveData gravityModifier;
        public float gravityModifierMultiplier;
        public ParticleSystemGravitySource gravitySource;
        public bool loop;
        public int maxParticles;
        public bool playOnAwake;
        public bool prewarm;
        public Vector2Data ringBufferLoopRange;
        public ParticleSystemRingBufferMode ringBufferMode;
        public ParticleSystemScalingMode scalingMode;
        public ParticleSystemSimulationSpace simulationSpace;
        public float simulationSpeed;
        public MinMaxGradientData startColor;
        public MinMaxCurveData startDelay;
        public float startDelayMultiplier;
        public MinMaxCurveData startLifetime;
        public float startLifetimeMultiplier;
        public MinMaxCurveData startRotation;
        public bool startRotation3D;
        public float startRotationMultiplier;
        public MinMaxCurveData startRotationX;
        public float startRotationXMultiplier;
        public MinMaxCurveData startRotationY;
        public float startRotationYMultiplier;
        public MinMaxCurveData startRotationZ;
        public float startRotationZMultiplier;
        public MinMaxCurveData startSize;
        public bool startSize3D;
        public float startSizeMultiplier;
        public MinMaxCurveData startSizeX;
        public float startSizeXMultiplier;
        public MinMaxCurveData startSizeY;
        public float startSizeYMultiplier;
        public MinMaxCurveData startSizeZ;
        public float startSizeZMultiplier;
        public MinMaxCurveData startSpeed;
        public float startSpeedMultiplier;
        public ParticleSystemStopAction stopAction;
        public bool useUnscaledTime;

        /// <summary>
        /// Leaves every MinMaxCurveData and MinMaxGradientData field null. They must be filled, for
        /// example by deserialization, before Load, which calls Convert on each of them.
        /// </summary>
        public MainData()
        {
        }

        /// <summary>
        /// MainModule is a struct handle onto its particle system, so reading from the copy passed
        /// here still returns that system's current settings.
        /// </summary>
        public MainData(ParticleSystem.MainModule source)
        {
            this.cullingMode = source.cullingMode;
            this.duration = source.duration;
            // Assigning a Vector3 to a Vector3Data field compiles only through a conversion
            // defined on Vector3Data; the same holds for ringBufferLoopRange with Vector2Data.
            this.emitterVelocity = source.emitterVelocity;
            this.emitterVelocityMode = source.emitterVelocityMode;
            this.flipRotation = source.flipRotation;
            // Curve settings are wrapped field by field, so the mode, the constants and all three
            // curves are kept whichever mode is active. Example: a constant gravity of 0.5 is
            // stored with mode Constant and constant 0.5.
            this.gravityModifier = new MinMaxCurveData(source.gravityModifier);
            this.gravityModifierMultiplier = source.gravityModifierMultiplier;
            this.gravitySource = source.gravitySource;
            this.loop = source.loop;
            this.maxParticles = source.maxParticles;
            this.playOnAwake = source.playOnAwake;
            this.prewarm = source.prewarm;
            this.ringBufferLoopRange = source.ringBufferLoopRange;
            this.ringBufferMode = source.ringBufferMode;
            this.scalingMode = source.scalingMode;
            this.simulationSpace = source.simulationSpace;
            this.simulationSpeed = source.simulationSpeed;
            this.startColor = new MinMaxGradientData(source.startColor);
            this.startDelay = new MinMaxCurveData(source.startDelay);
            this.startDelayMultiplier = source.startDelayMultiplier;
            this.startLifetime = new MinMaxCurveData(source.startLifetime);
            this.startLifetimeMultiplier = source.startLifetimeMultiplier;
            // Rotation values are stored exactly as the module reports them, which Unity expresses
            // in radians, so no degree conversion happens on capture or on Load.
            this.startRotation = new MinMaxCurveData(source.startRotation);
            // The 3D flag is stored next to both the single rotation curve and the X, Y and Z
            // curves. All of them survive, although the module uses only one set at a time
            // depending on this flag.
            this.startRotation3D = source.startRotation3D;
            this.startRotationMultiplier = source.startRotationMultiplier;
            this.startRotationX = new MinMaxCurveData(source.startRotationX);
            this.startRotationXMultiplier = source.startRotationXMultiplier;
            this.startRotationY = new MinMaxCurveData(source.startRotationY);
            this.startRotationYMultiplier = source.startRotationYMultiplier;
            this.startRotationZ = new MinMaxCurveData(source.startRotationZ);
            this.startRotationZMultiplier = source.startRotationZMultiplier;
            this.startSize = new MinMaxCurveData(source.startSize);
            // As with rotation, both the uniform size and the per-axis sizes are kept regardless
            // of startSize3D.
            this.startSize3D = source.startSize3D;
            this.startSizeMultiplier = source.startSizeMultiplier;
            this.startSizeX = new MinMaxCurveData(source.startSizeX);
            this.startSizeXMultiplier = source.startSizeXMultiplier;
            this.startSizeY = new MinMaxCurveData(source.startSizeY);
            this.startSizeYMultiplier = source.startSizeYMultiplier;
            this.startSizeZ = new MinMaxCurveData(source.startSizeZ);
            this.startSizeZMultiplier = source.startSizeZMultiplier;
            this.startSpeed = new MinMaxCurveData(source.startSpeed);
            this.startSpeedMultiplier = source.startSpeedMultiplier;
            this.stopAction = source.stopAction;
            this.useUnscaledTime = source.useUnscaledTime;
        }

        /// <summary>
        /// Writes every captured setting into the given module. Because MainModule is a handle,
        /// assigning properties on this by-value parameter changes the particle system it came
        /// from. Each curve is written before its matching multiplier, so the stored multiplier is
        /// the last value set for that scale. Example: data taken from a system with duration 5 and
        /// loop true sets the destination to duration 5 and loop true.
        /// </summary>
        public void Load(ParticleSystem.MainModule destination)
        {
            destination.cullingMode = this.cullingMode;
            destination.duration = this.duration;
            destination.emitterVelocity = this.emitterVelocity;
            destination.emitterVelocityMode = this.emitterVelocityMode;
            destination.flipRotation = this.flipRotation;
            // Convert builds a new ParticleSystem.MinMaxCurve from the stored fields. A null field
            // here throws NullReferenceException and stops Load part way, leaving the properties
            // written before it already changed.
            destination.gravityModifier = this.gravityModifier.Convert();
            destination.gravityModifierMultiplier = this.gravityModifierMultiplier;
            destination.gravitySource = this.gravitySource;
            destination.loop = this.loop;
            destination.maxParticles = this.maxParticles;
            destination.playOnAwake = this.playOnAwake;
            destination.prewarm = this.prewarm;
            destination.ringBufferLoopRange = this.ringBufferLoopRange;
            destination.ringBufferMode = this.ringBufferMode;
            destination.scalingMode = this.scalingMode;
            destination.simulationSpace = this.simulationSpace;
            destination.simulationSpeed = this.simulationSpeed;
            // startColor goes through MinMaxGradientData.Convert, which rebuilds colours and
            // gradients the same way curves are rebuilt.
            destination.startColor = this.startColor.Convert();
            destination.startDelay = this.startDelay.Convert();
            destination.startDelayMultiplier = this.startDelayMultiplier;
            destination.startLifetime = this.startLifetime.Convert();
            destination.startLifetimeMultiplier = this.startLifetimeMultiplier;
            destination.startRotation = this.startRotation.Convert();
            destination.startRotation3D = this.startRotation3D;
            destination.startRotationMultiplier = this.startRotationMultiplier;
            destination.startRotationX = this.startRotationX.Convert();
            destination.startRotationXMultiplier = this.startRotationXMultiplier;
            destination.startRotationY = this.startRotationY.Convert();
            destination.startRotationYMultiplier = this.startRotationYMultiplier;
            destination.startRotationZ = this.startRotationZ.Convert();
            destination.startRotationZMultiplier = this.startRotationZMultiplier;
            destination.startSize = this.startSize.Convert();
            destination.startSize3D = this.startSize3D;
            destination.startSizeMultiplier = this.startSizeMultiplier;
            destination.startSizeX = this.startSizeX.Convert();
            destination.startSizeXMultiplier = this.startSizeXMultiplier;
            destination.startSizeY = this.startSizeY.Convert();
            destination.startSizeYMultiplier = this.startSizeYMultiplier;
            destination.startSizeZ = this.startSizeZ.Convert();
            destination.startSizeZMultiplier = this.startSizeZMultiplier;
            destination.startSpeed = this.startSpeed.Convert();
            destination.startSpeedMultiplier = this.startSpeedMultiplier;
            destination.stopAction = this.stopAction;
            destination.useUnscaledTime = this.useUnscaledTime;
        }
    }
}
