/*
 * Captures a particle system's shape module, the emitter geometry, into serializable fields and
 * writes it back. The ShapeModule constructor copies angles, radii, arc settings, thickness and
 * the emitter transform. It wraps arc and radius speeds in MinMaxCurveData and vectors in
 * Vector3Data. Load writes the same properties to a destination module, and properties of the
 * module not listed here are left as the destination has them.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class ShapeData
    {
        public bool alignToDirection;
        public float angle;
        public float arc;
        /// <summary>
        /// arcMode and radiusMode are multi-mode values that decide how emission moves around the
        /// arc or along the radius. arcSpeed and radiusSpeed matter for the modes that advance over
        /// time, such as loop and ping-pong.
        /// </summary>
        public ParticleSystemShapeMultiModeValue arcMode;
        public MinMaxCurveData arcSpeed;
        public float arcSpeedMultiplier;
        public float arcSpread;
        /// <summary>
        /// The Vector3 settings here (boxThickness, position, rotation and scale) are stored as
        /// Vector3Data through a conversion defined on that type.
        /// </summary>
        public Vector3Data boxThickness;
        public float donutRadius;
        public bool enabled;
        public float length;
        public float normalOffset;
        public Vector3Data position;
        public float radius;
        public ParticleSystemShapeMultiModeValue radiusMode;
        public MinMaxCurveData radiusSpeed;
        public float radiusSpeedMultiplier;
        public float radiusSpread;
        public float radiusThickness;
        public float randomDirectionAmount;
        public float randomPositionAmount;
        public Vector3Data rotation;
        public Vector3Data scale;
        public ParticleSystemShapeType shapeType;
        public float sphericalDirectionAmount;

        public ShapeData() { }

        /// <summary>
        /// ShapeModule is a struct handle, so this copy reads the live shape settings of its
        /// system.
        /// </summary>
        public ShapeData(ParticleSystem.ShapeModule source)
        {
            this.alignToDirection = source.alignToDirection;
            this.angle = source.angle;
            this.arc = source.arc;
            this.arcMode = source.arcMode;
            this.arcSpeed = new MinMaxCurveData(source.arcSpeed);
            this.arcSpeedMultiplier = source.arcSpeedMultiplier;
            this.arcSpread = source.arcSpread;
            this.boxThickness = source.boxThickness;
            this.donutRadius = source.donutRadius;
            this.enabled = source.enabled;
            this.length = source.length;
            this.normalOffset = source.normalOffset;
            this.position = source.position;
            this.radius = source.radius;
            this.radiusMode = source.radiusMode;
            this.radiusSpeed = new MinMaxCurveData(source.radiusSpeed);
            this.radiusSpeedMultiplier = source.radiusSpeedMultiplier;
            this.radiusSpread = source.radiusSpread;
            this.radiusThickness = source.radiusThickness;
            this.randomDirectionAmount = source.randomDirectionAmount;
            this.randomPositionAmount = source.randomPositionAmount;
            this.rotation = source.rotation;
            this.scale = source.scale;
            this.shapeType = source.shapeType;
            this.sphericalDirectionAmount = source.sphericalDirectionAmount;
        }

        /// <summary>
        /// Writes onto the system behind the handle. arcSpeed and radiusSpeed must be non-null
        /// because Convert is called on them. Example: a cone captured with angle 25 and radius 1
        /// is loaded back as angle 25, radius 1.
        /// </summary>
        public void Load(ParticleSystem.ShapeModule destination)
        {
            destination.alignToDirection = this.alignToDirection;
            destination.angle = this.angle;
            destination.arc = this.arc;
            destination.arcMode = this.arcMode;
            destination.arcSpeed = this.arcSpeed.Convert();
            destination.arcSpeedMultiplier = this.arcSpeedMultiplier;
            destination.arcSpread = this.arcSpread;
            destination.boxThickness = this.boxThickness;
            destination.donutRadius = this.donutRadius;
            destination.enabled = this.enabled;
            destination.length = this.length;
            destination.normalOffset = this.normalOffset;
            destination.position = this.position;
            destination.radius = this.radius;
            destination.radiusMode = this.radiusMode;
            destination.radiusSpeed = this.radiusSpeed.Convert();
            destination.radiusSpeedMultiplier = this.radiusSpeedMultiplier;
            destination.radiusSpread = this.radiusSpread;
            destination.radiusThickness = this.radiusThickness;
            destination.randomDirectionAmount = this.randomDirectionAmount;
            destination.randomPositionAmount = this.randomPositionAmount;
            destination.rotation = this.rotation;
            destination.scale = this.scale;
            destination.shapeType = this.shapeType;
            destination.sphericalDirectionAmount = this.sphericalDirectionAmount;
        }
    }
}
