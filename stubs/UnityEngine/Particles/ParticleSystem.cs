// Stand-in for UnityEngine.ParticleSystem, its modules, ParticleSystemRenderer and
// ParticleSystemForceField (Unity is not available here): every module's settings as data and the
// play state on the player's clock; no particle is simulated or drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemEmitterVelocityMode { Transform, Rigidbody, Custom }
    public enum ParticleSystemGravitySource { Physics3D, Physics2D }
    public enum ParticleSystemRingBufferMode { Disabled, PauseUntilReplaced, LoopUntilReplaced }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemGameObjectFilter { LayerMask, List, LayerMaskAndList }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }
    public enum ParticleSystemAnimationTimeMode { Lifetime, Speed, FPS }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }
    public enum ParticleSystemMeshDistribution { UniformRandom, NonUniformRandom }
    public enum ParticleSystemVertexStream
    {
        Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ,
        Rotation, Rotation3D, RotationSpeed, RotationSpeed3D, Velocity, Speed, AgePercent, InvStartLifetime, StableRandomX,
        StableRandomXY, StableRandomXYZ, StableRandomXYZW, VaryingRandomX, VaryingRandomXY, VaryingRandomXYZ, VaryingRandomXYZW,
        Custom1X, Custom1XY, Custom1XYZ, Custom1XYZW, Custom2X, Custom2XY, Custom2XYZ, Custom2XYZW, NoiseSumX, NoiseSumXY,
        NoiseSumXYZ, NoiseImpulseX, NoiseImpulseXY, NoiseImpulseXYZ, MeshIndex, ParticleIndex, ColorPackedAsTwoFloats
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this = default;
                this.constant = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public ParticleSystemCurveMode mode { get; set; }

            /// <summary>
            /// constant is stored apart from constantMax here. In Unity they are one value, so
            /// setting either changes both, and constant reads the max given to the TwoConstants
            /// constructor.
            /// </summary>
            public float constant { get; set; }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            /// <summary>
            /// curve is likewise separate from curveMax here, whereas Unity's curve reads and
            /// writes curveMax.
            /// </summary>
            public AnimationCurve curve { get; set; }

            public AnimationCurve curveMin { get; set; }

            public AnimationCurve curveMax { get; set; }

            public float curveMultiplier { get; set; }

            /// <summary>What a module's "...Multiplier" reads: the constant in constant mode, else the curve multiplier.</summary>
            internal float Multiplier => mode == ParticleSystemCurveMode.Constant ? constant : curveMultiplier;

            internal MinMaxCurve WithMultiplier(float value)
            {
                MinMaxCurve c = this;
                if (mode == ParticleSystemCurveMode.Constant)
                    c.constant = value;
                else
                    c.curveMultiplier = value;
                return c;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this = default;
                this.color = color;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }

            /// <summary>
            /// color and colorMax are separate here, as are gradient and gradientMax. In Unity,
            /// color is colorMax and gradient is gradientMax, so color would read the max given to
            /// the TwoColors constructor.
            /// </summary>
            public Color color { get; set; }

            public Color colorMin { get; set; }

            public Color colorMax { get; set; }

            public Gradient gradient { get; set; }

            public Gradient gradientMin { get; set; }

            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count)
            {
                this = default;
                this.time = time;
                this.count = count;
                minCount = maxCount = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }

            public float time { get; set; }

            public MinMaxCurve count { get; set; }

            /// <summary>
            /// minCount and maxCount are stored apart from count here, so changing count leaves
            /// them as they were. In Unity they read and write count's constantMin and constantMax.
            /// </summary>
            public short minCount { get; set; }

            public short maxCount { get; set; }

            public int cycleCount { get; set; }

            public float repeatInterval { get; set; }

            public float probability { get; set; }
        }

        [System.Serializable]
        public sealed class MainModule
        {
            public ParticleSystemCullingMode cullingMode { get; set; }

            public float duration { get; set; } = 5f;

            public Vector3 emitterVelocity { get; set; }

            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get; set; }

            public float flipRotation { get; set; }

            public MinMaxCurve gravityModifier { get; set; }

            public float gravityModifierMultiplier
            {
                get => gravityModifier.Multiplier;
                set => gravityModifier = gravityModifier.WithMultiplier(value);
            }

            public ParticleSystemGravitySource gravitySource { get; set; }

            public bool loop { get; set; } = true;

            public int maxParticles { get; set; } = 1000;

            public bool playOnAwake { get; set; } = true;

            public bool prewarm { get; set; }

            public Vector2 ringBufferLoopRange { get; set; } = new Vector2(0f, 1f);

            public ParticleSystemRingBufferMode ringBufferMode { get; set; }

            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;

            public ParticleSystemSimulationSpace simulationSpace { get; set; }

            public float simulationSpeed { get; set; } = 1f;

            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);

            public MinMaxCurve startDelay { get; set; }

            public float startDelayMultiplier
            {
                get => startDelay.Multiplier;
                set => startDelay = startDelay.WithMultiplier(value);
            }

            public MinMaxCurve startLifetime { get; set; } = new MinMaxCurve(5f);

            public float startLifetimeMultiplier
            {
                get => startLifetime.Multiplier;
                set => startLifetime = startLifetime.WithMultiplier(value);
            }

            public MinMaxCurve startRotation { get; set; }

            public bool startRotation3D { get; set; }

            public float startRotationMultiplier
            {
                get => startRotation.Multiplier;
                set => startRotation = startRotation.WithMultiplier(value);
            }

            public MinMaxCurve startRotationX { get; set; }

            public float startRotationXMultiplier
            {
                get => startRotationX.Multiplier;
                set => startRotationX = startRotationX.WithMultiplier(value);
            }

            public MinMaxCurve startRotationY { get; set; }

            public float startRotationYMultiplier
            {
                get => startRotationY.Multiplier;
                set => startRotationY = startRotationY.WithMultiplier(value);
            }

            public MinMaxCurve startRotationZ { get; set; }

            public float startRotationZMultiplier
            {
                get => startRotationZ.Multiplier;
                set => startRotationZ = startRotationZ.WithMultiplier(value);
            }

            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);

            public bool startSize3D { get; set; }

            public float startSizeMultiplier
            {
                get => startSize.Multiplier;
                set => startSize = startSize.WithMultiplier(value);
            }

            public MinMaxCurve startSizeX { get; set; } = new MinMaxCurve(1f);

            public float startSizeXMultiplier
            {
                get => startSizeX.Multiplier;
                set => startSizeX = startSizeX.WithMultiplier(value);
            }

            public MinMaxCurve startSizeY { get; set; } = new MinMaxCurve(1f);

            public float startSizeYMultiplier
            {
                get => startSizeY.Multiplier;
                set => startSizeY = startSizeY.WithMultiplier(value);
            }

            public MinMaxCurve startSizeZ { get; set; } = new MinMaxCurve(1f);

            public float startSizeZMultiplier
            {
                get => startSizeZ.Multiplier;
                set => startSizeZ = startSizeZ.WithMultiplier(value);
            }

            public MinMaxCurve startSpeed { get; set; } = new MinMaxCurve(5f);

            public float startSpeedMultiplier
            {
                get => startSpeed.Multiplier;
                set => startSpeed = startSpeed.WithMultiplier(value);
            }

            public ParticleSystemStopAction stopAction { get; set; } = ParticleSystemStopAction.None;

            public bool useUnscaledTime { get; set; }
        }

        [System.Serializable]
        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;

            public MinMaxCurve rateOverDistance { get; set; }

            public float rateOverDistanceMultiplier
            {
                get => rateOverDistance.Multiplier;
                set => rateOverDistance = rateOverDistance.WithMultiplier(value);
            }

            public MinMaxCurve rateOverTime { get; set; } = new MinMaxCurve(10f);

            public float rateOverTimeMultiplier
            {
                get => rateOverTime.Multiplier;
                set => rateOverTime = rateOverTime.WithMultiplier(value);
            }

            Burst[] m_Bursts = new Burst[0];

            public int burstCount
            {
                get => m_Bursts.Length;
                set => System.Array.Resize(ref m_Bursts, value);
            }

            /// <summary>Copies the bursts into the array (as many as fit); returns how many there are.</summary>
            public int GetBursts(Burst[] bursts)
            {
                int n = System.Math.Min(bursts.Length, m_Bursts.Length);
                System.Array.Copy(m_Bursts, bursts, n);
                return m_Bursts.Length;
            }

            public void SetBursts(Burst[] bursts) => m_Bursts = (Burst[])bursts.Clone();
        }

        [System.Serializable]
        public sealed class ShapeModule
        {
            public bool alignToDirection { get; set; }

            public float angle { get; set; } = 25f;

            public float arc { get; set; } = 360f;

            public ParticleSystemShapeMultiModeValue arcMode { get; set; }

            public MinMaxCurve arcSpeed { get; set; }

            public float arcSpeedMultiplier
            {
                get => arcSpeed.Multiplier;
                set => arcSpeed = arcSpeed.WithMultiplier(value);
            }

            public float arcSpread { get; set; }

            public Vector3 boxThickness { get; set; } = Vector3.zero;

            public float donutRadius { get; set; } = 0.2f;

            public bool enabled { get; set; } = true;

            public float length { get; set; } = 5f;

            public float normalOffset { get; set; }

            public Vector3 position { get; set; }

            public float radius { get; set; } = 1f;

            public ParticleSystemShapeMultiModeValue radiusMode { get; set; }

            public MinMaxCurve radiusSpeed { get; set; }

            public float radiusSpeedMultiplier
            {
                get => radiusSpeed.Multiplier;
                set => radiusSpeed = radiusSpeed.WithMultiplier(value);
            }

            public float radiusSpread { get; set; }

            public float radiusThickness { get; set; } = 1f;

            public float randomDirectionAmount { get; set; }

            public float randomPositionAmount { get; set; }

            public Vector3 rotation { get; set; }

            public Vector3 scale { get; set; } = Vector3.one;

            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;

            public float sphericalDirectionAmount { get; set; }
        }

        [System.Serializable]
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }

            public MinMaxCurve orbitalOffsetX { get; set; }

            public float orbitalOffsetXMultiplier
            {
                get => orbitalOffsetX.Multiplier;
                set => orbitalOffsetX = orbitalOffsetX.WithMultiplier(value);
            }

            public MinMaxCurve orbitalOffsetY { get; set; }

            public float orbitalOffsetYMultiplier
            {
                get => orbitalOffsetY.Multiplier;
                set => orbitalOffsetY = orbitalOffsetY.WithMultiplier(value);
            }

            public MinMaxCurve orbitalOffsetZ { get; set; }

            public float orbitalOffsetZMultiplier
            {
                get => orbitalOffsetZ.Multiplier;
                set => orbitalOffsetZ = orbitalOffsetZ.WithMultiplier(value);
            }

            public MinMaxCurve orbitalX { get; set; }

            public float orbitalXMultiplier
            {
                get => orbitalX.Multiplier;
                set => orbitalX = orbitalX.WithMultiplier(value);
            }

            public MinMaxCurve orbitalY { get; set; }

            public float orbitalYMultiplier
            {
                get => orbitalY.Multiplier;
                set => orbitalY = orbitalY.WithMultiplier(value);
            }

            public MinMaxCurve orbitalZ { get; set; }

            public float orbitalZMultiplier
            {
                get => orbitalZ.Multiplier;
                set => orbitalZ = orbitalZ.WithMultiplier(value);
            }

            public MinMaxCurve radial { get; set; }

            public float radialMultiplier
            {
                get => radial.Multiplier;
                set => radial = radial.WithMultiplier(value);
            }

            public ParticleSystemSimulationSpace space { get; set; }

            public MinMaxCurve speedModifier { get; set; } = new MinMaxCurve(1f);

            public float speedModifierMultiplier
            {
                get => speedModifier.Multiplier;
                set => speedModifier = speedModifier.WithMultiplier(value);
            }

            public MinMaxCurve x { get; set; }

            public float xMultiplier
            {
                get => x.Multiplier;
                set => x = x.WithMultiplier(value);
            }

            public MinMaxCurve y { get; set; }

            public float yMultiplier
            {
                get => y.Multiplier;
                set => y = y.WithMultiplier(value);
            }

            public MinMaxCurve z { get; set; }

            public float zMultiplier
            {
                get => z.Multiplier;
                set => z = z.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class LimitVelocityOverLifetimeModule
        {
            public float dampen { get; set; } = 1f;

            public MinMaxCurve drag { get; set; }

            public float dragMultiplier
            {
                get => drag.Multiplier;
                set => drag = drag.WithMultiplier(value);
            }

            public bool enabled { get; set; }

            public MinMaxCurve limit { get; set; } = new MinMaxCurve(1f);

            public float limitMultiplier
            {
                get => limit.Multiplier;
                set => limit = limit.WithMultiplier(value);
            }

            public MinMaxCurve limitX { get; set; }

            public float limitXMultiplier
            {
                get => limitX.Multiplier;
                set => limitX = limitX.WithMultiplier(value);
            }

            public MinMaxCurve limitY { get; set; }

            public float limitYMultiplier
            {
                get => limitY.Multiplier;
                set => limitY = limitY.WithMultiplier(value);
            }

            public MinMaxCurve limitZ { get; set; }

            public float limitZMultiplier
            {
                get => limitZ.Multiplier;
                set => limitZ = limitZ.WithMultiplier(value);
            }

            public bool multiplyDragByParticleSize { get; set; }

            public bool multiplyDragByParticleVelocity { get; set; }

            public bool separateAxes { get; set; }

            public ParticleSystemSimulationSpace space { get; set; }
        }

        [System.Serializable]
        public sealed class InheritVelocityModule
        {
            public MinMaxCurve curve { get; set; } = new MinMaxCurve(0f);

            public float curveMultiplier
            {
                get => curve.Multiplier;
                set => curve = curve.WithMultiplier(value);
            }

            public bool enabled { get; set; }

            public ParticleSystemInheritVelocityMode mode { get; set; }
        }

        [System.Serializable]
        public sealed class LifetimeByEmitterSpeedModule
        {
            public MinMaxCurve curve { get; set; } = new MinMaxCurve(1f);

            public float curveMultiplier
            {
                get => curve.Multiplier;
                set => curve = curve.WithMultiplier(value);
            }

            public bool enabled { get; set; }

            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        [System.Serializable]
        public sealed class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }

            public bool randomized { get; set; }

            public ParticleSystemSimulationSpace space { get; set; }

            public MinMaxCurve x { get; set; }

            public float xMultiplier
            {
                get => x.Multiplier;
                set => x = x.WithMultiplier(value);
            }

            public MinMaxCurve y { get; set; }

            public float yMultiplier
            {
                get => y.Multiplier;
                set => y = y.WithMultiplier(value);
            }

            public MinMaxCurve z { get; set; }

            public float zMultiplier
            {
                get => z.Multiplier;
                set => z = z.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class ColorOverLifetimeModule
        {
            public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white);

            public bool enabled { get; set; }
        }

        [System.Serializable]
        public sealed class ColorBySpeedModule
        {
            public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white);

            public bool enabled { get; set; }

            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        [System.Serializable]
        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }

            public bool separateAxes { get; set; }

            public MinMaxCurve size { get; set; } = new MinMaxCurve(1f);

            public float sizeMultiplier
            {
                get => size.Multiplier;
                set => size = size.WithMultiplier(value);
            }

            public MinMaxCurve x { get; set; }

            public float xMultiplier
            {
                get => x.Multiplier;
                set => x = x.WithMultiplier(value);
            }

            public MinMaxCurve y { get; set; }

            public float yMultiplier
            {
                get => y.Multiplier;
                set => y = y.WithMultiplier(value);
            }

            public MinMaxCurve z { get; set; }

            public float zMultiplier
            {
                get => z.Multiplier;
                set => z = z.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class SizeBySpeedModule
        {
            public bool enabled { get; set; }

            public Vector2 range { get; set; } = new Vector2(0f, 1f);

            public bool separateAxes { get; set; }

            public MinMaxCurve size { get; set; } = new MinMaxCurve(1f);

            public float sizeMultiplier
            {
                get => size.Multiplier;
                set => size = size.WithMultiplier(value);
            }

            public MinMaxCurve x { get; set; }

            public float xMultiplier
            {
                get => x.Multiplier;
                set => x = x.WithMultiplier(value);
            }

            public MinMaxCurve y { get; set; }

            public float yMultiplier
            {
                get => y.Multiplier;
                set => y = y.WithMultiplier(value);
            }

            public MinMaxCurve z { get; set; }

            public float zMultiplier
            {
                get => z.Multiplier;
                set => z = z.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }

            public bool separateAxes { get; set; }

            public MinMaxCurve x { get; set; }

            public float xMultiplier
            {
                get => x.Multiplier;
                set => x = x.WithMultiplier(value);
            }

            public MinMaxCurve y { get; set; }

            public float yMultiplier
            {
                get => y.Multiplier;
                set => y = y.WithMultiplier(value);
            }

            public MinMaxCurve z { get; set; } = new MinMaxCurve(0.7853982f);

            public float zMultiplier
            {
                get => z.Multiplier;
                set => z = z.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class RotationBySpeedModule
        {
            public bool enabled { get; set; }

            public Vector2 range { get; set; } = new Vector2(0f, 1f);

            public bool separateAxes { get; set; }

            public MinMaxCurve x { get; set; }

            public float xMultiplier
            {
                get => x.Multiplier;
                set => x = x.WithMultiplier(value);
            }

            public MinMaxCurve y { get; set; }

            public float yMultiplier
            {
                get => y.Multiplier;
                set => y = y.WithMultiplier(value);
            }

            public MinMaxCurve z { get; set; } = new MinMaxCurve(0.7853982f);

            public float zMultiplier
            {
                get => z.Multiplier;
                set => z = z.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class ExternalForcesModule
        {
            public bool enabled { get; set; }

            public ParticleSystemGameObjectFilter influenceFilter { get; set; }

            public LayerMask influenceMask { get; set; } = -1;

            public float multiplier { get; set; } = 1f;

            public MinMaxCurve multiplierCurve { get; set; } = new MinMaxCurve(1f);

            /// <summary>
            /// Object.Instantiate copies no readonly field, so the clone of a system gets a fresh,
            /// empty influence list, whereas Unity copies the influences along with the rest of the
            /// module.
            /// </summary>
            readonly List<ParticleSystemForceField> m_Influences = new List<ParticleSystemForceField>();

            public int influenceCount => m_Influences.Count;

            public void AddInfluence(ParticleSystemForceField field) => m_Influences.Add(field);

            public ParticleSystemForceField GetInfluence(int index) => m_Influences[index];

            public void RemoveAllInfluences() => m_Influences.Clear();
        }

        [System.Serializable]
        public sealed class NoiseModule
        {
            public bool damping { get; set; } = true;

            public bool enabled { get; set; }

            public float frequency { get; set; } = 0.5f;

            public int octaveCount { get; set; } = 1;

            public float octaveMultiplier { get; set; } = 0.5f;

            public float octaveScale { get; set; } = 2f;

            public MinMaxCurve positionAmount { get; set; } = new MinMaxCurve(1f);

            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;

            public MinMaxCurve remap { get; set; } = new MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, -1f), new Keyframe(1f, 1f)));

            public bool remapEnabled { get; set; }

            public float remapMultiplier
            {
                get => remap.Multiplier;
                set => remap = remap.WithMultiplier(value);
            }

            public MinMaxCurve remapX { get; set; }

            public float remapXMultiplier
            {
                get => remapX.Multiplier;
                set => remapX = remapX.WithMultiplier(value);
            }

            public MinMaxCurve remapY { get; set; }

            public float remapYMultiplier
            {
                get => remapY.Multiplier;
                set => remapY = remapY.WithMultiplier(value);
            }

            public MinMaxCurve remapZ { get; set; }

            public float remapZMultiplier
            {
                get => remapZ.Multiplier;
                set => remapZ = remapZ.WithMultiplier(value);
            }

            public MinMaxCurve rotationAmount { get; set; }

            public MinMaxCurve scrollSpeed { get; set; } = new MinMaxCurve(0f);

            public float scrollSpeedMultiplier
            {
                get => scrollSpeed.Multiplier;
                set => scrollSpeed = scrollSpeed.WithMultiplier(value);
            }

            public bool separateAxes { get; set; }

            public MinMaxCurve sizeAmount { get; set; }

            public MinMaxCurve strength { get; set; } = new MinMaxCurve(1f);

            public float strengthMultiplier
            {
                get => strength.Multiplier;
                set => strength = strength.WithMultiplier(value);
            }

            public MinMaxCurve strengthX { get; set; }

            public float strengthXMultiplier
            {
                get => strengthX.Multiplier;
                set => strengthX = strengthX.WithMultiplier(value);
            }

            public MinMaxCurve strengthY { get; set; }

            public float strengthYMultiplier
            {
                get => strengthY.Multiplier;
                set => strengthY = strengthY.WithMultiplier(value);
            }

            public MinMaxCurve strengthZ { get; set; }

            public float strengthZMultiplier
            {
                get => strengthZ.Multiplier;
                set => strengthZ = strengthZ.WithMultiplier(value);
            }
        }

        [System.Serializable]
        public sealed class CollisionModule
        {
            public MinMaxCurve bounce { get; set; } = new MinMaxCurve(1f);

            public float bounceMultiplier
            {
                get => bounce.Multiplier;
                set => bounce = bounce.WithMultiplier(value);
            }

            public float colliderForce { get; set; } = 0f;

            public LayerMask collidesWith { get; set; } = -1;

            public MinMaxCurve dampen { get; set; }

            public float dampenMultiplier
            {
                get => dampen.Multiplier;
                set => dampen = dampen.WithMultiplier(value);
            }

            public bool enabled { get; set; }

            public bool enableDynamicColliders { get; set; } = true;

            public MinMaxCurve lifetimeLoss { get; set; }

            public float lifetimeLossMultiplier
            {
                get => lifetimeLoss.Multiplier;
                set => lifetimeLoss = lifetimeLoss.WithMultiplier(value);
            }

            public int maxCollisionShapes { get; set; } = 256;

            public float maxKillSpeed { get; set; } = 10000f;

            public float minKillSpeed { get; set; }

            public ParticleSystemCollisionMode mode { get; set; }

            public bool multiplyColliderForceByCollisionAngle { get; set; }

            public bool multiplyColliderForceByParticleSize { get; set; }

            public bool multiplyColliderForceByParticleSpeed { get; set; }

            public ParticleSystemCollisionQuality quality { get; set; } = ParticleSystemCollisionQuality.High;

            public float radiusScale { get; set; } = 1f;

            public bool sendCollisionMessages { get; set; }

            public ParticleSystemCollisionType type { get; set; } = ParticleSystemCollisionType.Planes;

            public float voxelSize { get; set; } = 0.5f;
        }

        [System.Serializable]
        public sealed class TextureSheetAnimationModule
        {
            public ParticleSystemAnimationType animation { get; set; }

            public int cycleCount { get; set; } = 1;

            public bool enabled { get; set; }

            public float fps { get; set; } = 30f;

            public MinMaxCurve frameOverTime { get; set; } = new MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)));

            public float frameOverTimeMultiplier
            {
                get => frameOverTime.Multiplier;
                set => frameOverTime = frameOverTime.WithMultiplier(value);
            }

            public ParticleSystemAnimationMode mode { get; set; }

            public int numTilesX { get; set; } = 1;

            public int numTilesY { get; set; } = 1;

            public int rowIndex { get; set; }

            public ParticleSystemAnimationRowMode rowMode { get; set; }

            public Vector2 speedRange { get; set; } = new Vector2(0f, 1f);

            public MinMaxCurve startFrame { get; set; }

            public float startFrameMultiplier
            {
                get => startFrame.Multiplier;
                set => startFrame = startFrame.WithMultiplier(value);
            }

            public ParticleSystemAnimationTimeMode timeMode { get; set; }

            public UVChannelFlags uvChannelMask { get; set; } = (UVChannelFlags)(-1);
        }

        MainModule m_Main = new MainModule();
        EmissionModule m_Emission = new EmissionModule();
        ShapeModule m_Shape = new ShapeModule();
        VelocityOverLifetimeModule m_VelocityOverLifetime = new VelocityOverLifetimeModule();
        LimitVelocityOverLifetimeModule m_LimitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        InheritVelocityModule m_InheritVelocity = new InheritVelocityModule();
        LifetimeByEmitterSpeedModule m_LifetimeByEmitterSpeed = new LifetimeByEmitterSpeedModule();
        ForceOverLifetimeModule m_ForceOverLifetime = new ForceOverLifetimeModule();
        ColorOverLifetimeModule m_ColorOverLifetime = new ColorOverLifetimeModule();
        ColorBySpeedModule m_ColorBySpeed = new ColorBySpeedModule();
        SizeOverLifetimeModule m_SizeOverLifetime = new SizeOverLifetimeModule();
        SizeBySpeedModule m_SizeBySpeed = new SizeBySpeedModule();
        RotationOverLifetimeModule m_RotationOverLifetime = new RotationOverLifetimeModule();
        RotationBySpeedModule m_RotationBySpeed = new RotationBySpeedModule();
        ExternalForcesModule m_ExternalForces = new ExternalForcesModule();
        NoiseModule m_Noise = new NoiseModule();
        CollisionModule m_Collision = new CollisionModule();
        TextureSheetAnimationModule m_TextureSheetAnimation = new TextureSheetAnimationModule();

        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public VelocityOverLifetimeModule velocityOverLifetime => m_VelocityOverLifetime;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_LimitVelocityOverLifetime;
        public InheritVelocityModule inheritVelocity => m_InheritVelocity;
        public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed => m_LifetimeByEmitterSpeed;
        public ForceOverLifetimeModule forceOverLifetime => m_ForceOverLifetime;
        public ColorOverLifetimeModule colorOverLifetime => m_ColorOverLifetime;
        public ColorBySpeedModule colorBySpeed => m_ColorBySpeed;
        public SizeOverLifetimeModule sizeOverLifetime => m_SizeOverLifetime;
        public SizeBySpeedModule sizeBySpeed => m_SizeBySpeed;
        public RotationOverLifetimeModule rotationOverLifetime => m_RotationOverLifetime;
        public RotationBySpeedModule rotationBySpeed => m_RotationBySpeed;
        public ExternalForcesModule externalForces => m_ExternalForces;
        public NoiseModule noise => m_Noise;
        public CollisionModule collision => m_Collision;
        public TextureSheetAnimationModule textureSheetAnimation => m_TextureSheetAnimation;

        bool m_Playing;
        bool m_Paused;
        float m_StartedAt;
        float m_PausedTime;

        /// <summary>Seconds since Play (on the player's clock, at the simulation speed).</summary>
        public float time => !m_Playing ? 0f : (m_Paused ? m_PausedTime : (Time.time - m_StartedAt)) * m_Main.simulationSpeed;

        /// <summary>Playing from Play until Stop; a non-looping system ends after its duration.</summary>
        public bool isPlaying => m_Playing && !m_Paused && (m_Main.loop || time < m_Main.duration);

        public bool isPaused => m_Playing && m_Paused;

        public bool isStopped => !isPlaying && !isPaused;

        public bool isEmitting => isPlaying;

        /// <summary>No particle is simulated here.</summary>
        public int particleCount => 0;

        IEnumerable<ParticleSystem> Targets(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                if (ps.m_Playing && ps.m_Paused)
                {
                    ps.m_StartedAt = Time.time - ps.m_PausedTime;
                    ps.m_Paused = false;
                }
                else if (!ps.isPlaying)
                {
                    ps.m_Playing = true;
                    ps.m_Paused = false;
                    ps.m_StartedAt = Time.time;
                }
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// stopBehavior is not read: both behaviours stop at once, since there are no particles to
        /// let die out or clear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.m_Playing = false;
                ps.m_Paused = false;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                if (!ps.m_Playing || ps.m_Paused)
                    continue;
                ps.m_PausedTime = Time.time - ps.m_StartedAt;
                ps.m_Paused = true;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
        }

        internal override void Wake()
        {
            base.Wake();
            if (m_Main.playOnAwake)
                Play(false);
        }

        internal override void Sleep()
        {
            base.Sleep();
            Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> m_Streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public Material trailMaterial { get; set; }

        public ParticleSystemRenderMode renderMode { get; set; }

        public ParticleSystemRenderSpace alignment { get; set; }

        public ParticleSystemSortMode sortMode { get; set; }

        public ParticleSystemMeshDistribution meshDistribution { get; set; }

        public SpriteMaskInteraction maskInteraction { get; set; }

        public bool allowRoll { get; set; } = true;

        public bool enableGPUInstancing { get; set; } = true;

        public bool freeformStretching { get; set; }

        public bool rotateWithStretchDirection { get; set; } = true;

        public float cameraVelocityScale { get; set; }

        public float velocityScale { get; set; }

        public float lengthScale { get; set; } = 2f;

        public float normalDirection { get; set; } = 1f;

        public float shadowBias { get; set; }

        public float sortingFudge { get; set; }

        public float minParticleSize { get; set; }

        public float maxParticleSize { get; set; } = 0.5f;

        public Vector3 flip { get; set; }

        public Vector3 pivot { get; set; }

        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            streams.Clear();
            streams.AddRange(m_Streams);
        }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => m_Streams = new List<ParticleSystemVertexStream>(streams);
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }

        public float startRange { get; set; }

        public float endRange { get; set; } = 1f;

        public float length { get; set; }

        public float gravityFocus { get; set; }

        public Vector2 rotationRandomness { get; set; }

        public bool multiplyDragByParticleSize { get; set; } = true;

        public bool multiplyDragByParticleVelocity { get; set; } = true;

        public ParticleSystem.MinMaxCurve directionX { get; set; }

        public ParticleSystem.MinMaxCurve directionY { get; set; }

        public ParticleSystem.MinMaxCurve directionZ { get; set; }

        public ParticleSystem.MinMaxCurve gravity { get; set; }

        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; }

        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; }

        public ParticleSystem.MinMaxCurve drag { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    [System.Flags]
    public enum UVChannelFlags { UV0 = 1, UV1 = 2, UV2 = 4, UV3 = 8 }
}
