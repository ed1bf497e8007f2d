/*
 * Serializable snapshot of a particle system's collision module that can be written back. The
 * constructor copies every module property and wraps the three curve properties in
 * MinMaxCurveData. Load assigns the values back, rebuilding those curves with Convert.
 * ParticleSystem modules are structs that forward to their owning system, so assigning through the
 * by-value parameter in Load changes the live particle system.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class CollisionData
    {
        /// <summary>
        /// Bounce, dampen and lifetimeLoss each pair a curve with a separate multiplier, and both
        /// halves of each pair are stored.
        /// </summary>
        public MinMaxCurveData bounce;
        public float bounceMultiplier;
        public float colliderForce;
        public LayerMask collidesWith;
        public MinMaxCurveData dampen;
        public float dampenMultiplier;
        /// <summary>
        /// The enabled flag is kept with the settings, so a module that was disabled stays disabled
        /// after Load.
        /// </summary>
        public bool enabled;
        public bool enableDynamicColliders;
        public MinMaxCurveData lifetimeLoss;
        public float lifetimeLossMultiplier;
        public int maxCollisionShapes;
        public float maxKillSpeed;
        public float minKillSpeed;
        public ParticleSystemCollisionMode mode;
        public bool multiplyColliderForceByCollisionAngle;
        public bool multiplyColliderForceByParticleSize;
        public bool multiplyColliderForceByParticleSpeed;
        public ParticleSystemCollisionQuality quality;
        public float radiusScale;
        public bool sendCollisionMessages;
        public ParticleSystemCollisionType type;
        public float voxelSize;

        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create an empty instance before
        /// it fills the fields.
        /// </summary>
        public CollisionData() { }

        /// <summary>
        /// Reading the module's properties queries the owning particle system at call time, so the
        /// snapshot reflects its state at that moment.
        /// </summary>
        public CollisionData(ParticleSystem.CollisionModule s)
        {
            bounce = new MinMaxCurveData(s.bounce);
            bounceMultiplier = s.bounceMultiplier;
            colliderForce = s.colliderForce;
            collidesWith = s.collidesWith;
            dampen = new MinMaxCurveData(s.dampen);
            dampenMultiplier = s.dampenMultiplier;
            enabled = s.enabled;
            enableDynamicColliders = s.enableDynamicColliders;
            lifetimeLoss = new MinMaxCurveData(s.lifetimeLoss);
            lifetimeLossMultiplier = s.lifetimeLossMultiplier;
            maxCollisionShapes = s.maxCollisionShapes;
            maxKillSpeed = s.maxKillSpeed;
            minKillSpeed = s.minKillSpeed;
            mode = s.mode;
            multiplyColliderForceByCollisionAngle = s.multiplyColliderForceByCollisionAngle;
            multiplyColliderForceByParticleSize = s.multiplyColliderForceByParticleSize;
            multiplyColliderForceByParticleSpeed = s.multiplyColliderForceByParticleSpeed;
            quality = s.quality;
            radiusScale = s.radiusScale;
            sendCollisionMessages = s.sendCollisionMessages;
            type = s.type;
            voxelSize = s.voxelSize;
        }

        public void Load(ParticleSystem.CollisionModule s)
        {
            // Each curve is assigned before its multiplier, so the stored multiplier is the last
            // value written for that pair.
            s.bounce = bounce.Convert();
            s.bounceMultiplier = bounceMultiplier;
            s.colliderForce = colliderForce;
            s.collidesWith = collidesWith;
            s.dampen = dampen.Convert();
            s.dampenMultiplier = dampenMultiplier;
            s.enabled = enabled;
            s.enableDynamicColliders = enableDynamicColliders;
            s.lifetimeLoss = lifetimeLoss.Convert();
            s.lifetimeLossMultiplier = lifetimeLossMultiplier;
            s.maxCollisionShapes = maxCollisionShapes;
            s.maxKillSpeed = maxKillSpeed;
            s.minKillSpeed = minKillSpeed;
            s.mode = mode;
            s.multiplyColliderForceByCollisionAngle = multiplyColliderForceByCollisionAngle;
            s.multiplyColliderForceByParticleSize = multiplyColliderForceByParticleSize;
            s.multiplyColliderForceByParticleSpeed = multiplyColliderForceByParticleSpeed;
            s.quality = quality;
            s.radiusScale = radiusScale;
            s.sendCollisionMessages = sendCollisionMessages;
            s.type = type;
            s.voxelSize = voxelSize;
        }
    }
}
