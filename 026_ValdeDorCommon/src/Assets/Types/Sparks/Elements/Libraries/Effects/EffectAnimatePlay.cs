/*
 * Animates either a texture offset or an object's rotation on the spark's actor once triggered,
 * advancing a little on every frame. The constructor collects the actor's descendant objects and
 * renderer materials under dotted names, offers them as choices, and registers OnUpdate with the
 * lifecycle. OnEffect captures the current execution token, sets IsPlaying and fires its output at
 * once, so the motion keeps running after the output has moved on. OnUpdate then moves the chosen
 * material or object each frame until IsPlaying is cleared (by Destroy or EffectAnimateStop) or
 * the captured token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("b4f71008-0756-4b10-bd2e-30ecd4dc984c")]
    [Advanced]
    public class EffectAnimatePlay : Common.Effect
    {
        /// <summary>
        /// Indexes follow the order of the parameters given to the base constructor below;
        /// reordering one side without the other makes these read the wrong parameter.
        /// </summary>
        private Param ParamAnimation => GetParams()[0];
        private Param ParamObjectName => GetParams()[1];
        private Param ParamMaterialName => GetParams()[2];
        private Param ParamDirection2D => GetParams()[3];
        private Param ParamDirection3D => GetParams()[4];
        private Param ParamSpeed => GetParams()[5];

        private AnimateType Animation => ParamAnimation.GetValue<AnimateType>();
        /// <summary>
        /// The chosen label is a dotted key built by CollectObjects or by the constructor's
        /// material loop, and it is looked up in the dictionaries on every use.
        /// </summary>
        private string ObjectName => ParamObjectName.GetValue<DynamicEnum>().Label;
        private string MaterialName => ParamMaterialName.GetValue<DynamicEnum>().Label;
        private DirectionType2D Direction2D => ParamDirection2D.GetValue<DirectionType2D>();
        private DirectionType3D Direction3D => ParamDirection3D.GetValue<DirectionType3D>();
        private float Speed => ParamSpeed.GetValue<float>();

        /// <summary>
        /// Public so that EffectAnimateStop can clear it; OnUpdate moves nothing while it is false.
        /// </summary>
        public bool IsPlaying;
        /// <summary>
        /// Token of the run that last triggered the effect; each new trigger replaces it.
        /// </summary>
        private CancellationToken _executionToken;

        /// <summary>
        /// Keys take the form ActorName.Child.Grandchild; the actor itself is never a key, only its
        /// descendants.
        /// </summary>
        private readonly Dictionary<string, GameObject> _nameToObject = new();
        /// <summary>
        /// Keys join the renderer's own name and the material name, without the renderer's path in
        /// the hierarchy.
        /// </summary>
        private readonly Dictionary<string, Material> _nameToMaterial = new();

        public EffectAnimatePlay(Spark spark)
            : base(spark, 1,
                new Param<AnimateType>("Animation"),
                new Param<DynamicEnum>("Object Name"),
                new Param<DynamicEnum>("Material Name"),
                new Param<DirectionType2D>("Direction Mat."),
                new Param<DirectionType3D>("Direction Obj."),
                new Param<float>("Speed")
            )
        {
            // Starting the prefix with the actor's name makes every object key begin with it.
            CollectObjects(spark.Actor.transform
                , spark.Actor.name
            );
            // The choice list reflects the hierarchy at construction; objects added later are not
            // offered.
            ParamObjectName.SetValue(new DynamicEnum(_nameToObject.Keys.ToList(), 0));
    
            // sharedMaterials are the material assets themselves, so moving their offset also
            // moves it on every other renderer that uses the same material.
            foreach (var renderer in spark.Actor.GetCandidateComponentsInChildren<Renderer>())
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null)
                {
                    continue;
                }
                var key = renderer.name + "." + material.name;
                // Two renderers with the same name and material produce the same key; the first
                // one found is kept and the others are only logged.
                if (_nameToMaterial.ContainsKey(key))
                {
                    Debug.LogWarning("Encountered duplicate material: " + key);
                    continue;
                }
                _nameToMaterial.Add(key, material);
            }
            ParamMaterialName.SetValue(new DynamicEnum(_nameToMaterial.Keys.ToList(), 0));
    
            // Registered for the whole lifetime, not only while playing, because OnUpdate also
            // keeps parameter visibility in step with the chosen animation.
            Lifecycle.OnUpdate(OnUpdate);
        }

        public override void Destroy()
        {
            IsPlaying = false;
            Lifecycle.OnUpdateRemove(OnUpdate);
            base.Destroy();
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            _executionToken = BehaviorExecutionSession.CaptureToken();
            // A run that is already cancelled neither starts the motion nor fires the output.
            if (_executionToken.IsCancellationRequested)
            {
                return;
            }

            IsPlaying = true;
            // The output fires right away; it does not wait for the motion to end.
            InvokeOutput(invoker, _executionToken, 0);
        }

        private void OnUpdate()
        {
            // Runs every frame, playing or not, so the editor shows only the relevant parameters:
            // the 2D direction and material for Material_Move, or the 3D direction and object for
            // Object_Rotate.
            switch (Animation)
            {
                case AnimateType.Material_Move:
                    ParamDirection2D.IsVisible = true;
                    ParamDirection3D.IsVisible = false;
                    ParamObjectName.IsVisible = false;
                    ParamMaterialName.IsVisible = true;
                    break;
                case AnimateType.Object_Rotate:
                    ParamDirection2D.IsVisible = false;
                    ParamDirection3D.IsVisible = true;
                    ParamObjectName.IsVisible = true;
                    ParamMaterialName.IsVisible = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (!IsPlaying)
            {
                return;
            }

            // Cancelling the captured run stops the motion for good; it resumes only on a new
            // trigger.
            if (_executionToken.IsCancellationRequested)
            {
                IsPlaying = false;
                return;
            }

            switch (Animation)
            {
                case AnimateType.Material_Move:
                    OnMaterialMove();
                    break;
                case AnimateType.Object_Rotate:
                    OnObjectRotate();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Speed is in UV units per second. For example, an offset z of 0.95 with Speed 0.5 and a
        /// 0.2 s frame gives 1.05, which the loop wraps to 0.05, keeping the offset between 0 and
        /// 1.
        /// </summary>
        private void OnMaterialMove()
        {
            // The vector follows Unity's _ST layout: x and y are tiling, and z and w are the
            // offset that this method moves.
            var uvs = GetUVs();

            switch (Direction2D)
            {
                case DirectionType2D.X:
                    uvs.z += Speed * Time.deltaTime;
                    while (uvs.z > 1.0f) uvs.z -= 1.0f;
                    while (uvs.z < 0.0f) uvs.z += 1.0f;
                    break;
                case DirectionType2D.Y:
                    uvs.w += Speed * Time.deltaTime;
                    while (uvs.w > 1.0f) uvs.w -= 1.0f;
                    while (uvs.w < 0.0f) uvs.w += 1.0f;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            SetUVs(uvs);
        }

        /// <summary>
        /// Y and Z change world Euler angles in degrees per second. For example, 359.5 plus Speed
        /// 90 over a 0.01 s frame gives 360.4, which wraps to 0.4 and is written back through
        /// Quaternion.Euler.
        /// </summary>
        private void OnObjectRotate()
        {
            var rotation = GetRotation();

            switch (Direction3D)
            {
                case DirectionType3D.X:
                    // Turns about the object's own X axis each frame, so the spin stays
                    // continuous past ninety degrees.
                    if (_nameToObject.TryGetValue(ObjectName, out var go) && go != null)
                    {
                        go.transform.Rotate(Speed * Time.deltaTime, 0.0f, 0.0f, Space.Self);
                    }
                    // Returns instead of breaking, so SetRotation does not overwrite the turn just
                    // made with the Euler angles read before it.
                    return;
                case DirectionType3D.Y:
                    rotation.y += Speed * Time.deltaTime;
                    while (rotation.y > 360.0f) rotation.y -= 360.0f;
                    while (rotation.y < 0.0f) rotation.y += 360.0f;
                    break;
                case DirectionType3D.Z:
                    rotation.z += Speed * Time.deltaTime;
                    while (rotation.z > 360.0f) rotation.z -= 360.0f;
                    while (rotation.z < 0.0f) rotation.z += 360.0f;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            SetRotation(rotation);
        }

        private Vector4 GetUVs()
        {
            // When the label matches no key, reads give zero and SetUVs writes nothing, so the
            // frame moves nothing.
            if (_nameToMaterial.TryGetValue(MaterialName, out var material))
            {
                return GetUVs(material);
            }

            return Vector4.zero;
        }

        private void SetUVs(Vector4 uvs)
        {
            if (_nameToMaterial.TryGetValue(MaterialName, out var material))
            {
                SetUVs(material, uvs);
            }
        }

        /// <summary>
        /// Property names tried on each material. Order matters only when reading, where the first
        /// property present supplies the vector.
        /// </summary>
        private static readonly List<string> _materialNames = new List<string>
        {
            "baseColorTexture_ST",
            "normalTexture_ST",
            "occlusionTexture_ST",
            "metallicRoughnessTexture_ST",
            "emissiveTexture_ST"
        };
        
        /// <summary>
        /// Returns the first listed property the material has, or zero when it has none.
        /// </summary>
        private static Vector4 GetUVs(Material material)
        {
            if (material == null)
            {
                return Vector4.zero;
            }

            foreach (var materialName in _materialNames)
            {
                if (material.HasVector(materialName))
                {
                    return material.GetVector(materialName);
                }
            }

            return Vector4.zero;
        }

        /// <summary>
        /// Writes the same vector to every listed property present, so all those textures share the
        /// tiling and offset that were read from the first one.
        /// </summary>
        private static void SetUVs(Material material, Vector4 uvs)
        {
            if (material == null)
            {
                return;
            }

            foreach (var materialName in _materialNames)
            {
                if (material.HasVector(materialName))
                {
                    material.SetVector(materialName, uvs);
                }
            }
        }

        /// <summary>
        /// An unknown label gives zero here, and SetRotation then writes nothing.
        /// </summary>
        private Vector3 GetRotation()
        {
            if (_nameToObject.TryGetValue(ObjectName, out var go))
            {
                return GetRotation(go);
            }

            return Vector3.zero;
        }

        private void SetRotation(Vector3 rotation)
        {
            if (_nameToObject.TryGetValue(ObjectName, out var go))
            {
                SetRotation(go, rotation);
            }
        }

        private Vector3 GetRotation(GameObject go)
        {
            if (go == null)
            {
                return Vector3.zero;
            }

            // eulerAngles are in world space and come back between 0 and 360, matching the wrap
            // range in OnObjectRotate.
            return go.transform.rotation.eulerAngles;
        }

        private void SetRotation(GameObject go, Vector3 rotation)
        {
            if (go == null)
            {
                return;
            }

            go.transform.rotation = Quaternion.Euler(rotation);
        }

        /// <summary>
        /// Walks the hierarchy depth first, keying each child as prefix.childName and recursing
        /// with that key as the new prefix. A duplicate key is logged and its whole subtree is
        /// skipped, because the recursion comes after the check.
        /// </summary>
        private void CollectObjects(Transform parent, String prefix = "")
        {
            foreach (Transform item in parent)
            {
                var go = item.gameObject;
                var tName = prefix + "." + item.name;
                if (_nameToObject.ContainsKey(tName))
                {
                    Debug.LogWarning("Encountered duplicate object: " + tName);
                    continue;
                }
                CollectObjects(item, tName);
                _nameToObject.Add(tName, go);
            }
        }

        /// <summary>
        /// These values feed the parameter choices; the switches in OnUpdate and the move methods
        /// throw for any value not listed here.
        /// </summary>
        private enum AnimateType
        {
            Material_Move,
            Object_Rotate,
        }

        private enum DirectionType2D
        {
            X,
            Y,
        }

        private enum DirectionType3D
        {
            X,
            Y,
            Z,
        }
    }
}
