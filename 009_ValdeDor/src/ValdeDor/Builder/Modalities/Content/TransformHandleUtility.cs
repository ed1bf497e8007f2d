/*
 * Static helpers that drag handles use to move, rotate and scale the selected sparks and to record
 * undo for those changes. GetStarts writes each spark's world position, world rotation, local
 * scale and rect size into a dictionary the caller owns. ApplyTransformation sets each actor from
 * its stored start plus a delta. RecordTransformation turns the difference between start and
 * current state into undo commands inside one group. The bounds helpers merge renderer or UI
 * graphic extents across a selection, either in world space or projected to screen through an
 * ITransformationPanel. Lookups that go through GetTransform can use an editable RectTransform
 * proxy from an optional IEditableTransformResolver, and the remaining members are vector math for
 * snapping, plane raycasts and guards against non-finite values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content
{
    public static class TransformHandleUtility
    {
        /// <summary>
        /// Scratch lists shared by every call instead of a new list per call; each user clears them
        /// before filling and again afterwards, so no component references stay behind between
        /// calls.
        /// </summary>
        static readonly List<Renderer> _tempRenderers = new List<Renderer>();
        static readonly List<Graphic> _tempGraphics = new List<Graphic>();
        
        /// <summary>
        /// Adds or overwrites entries for the given sparks but never removes entries for other
        /// sparks, so callers clear the dictionary first. Sparks with no resolvable transform are
        /// skipped. Size falls back to (1,1) when the transform is not a RectTransform.
        /// </summary>
        public static void GetStarts(IEnumerable<Spark> sparks, Dictionary<Spark, Transformation> starts, IEditableTransformResolver editableTransformResolver = null)
        {
            foreach (Spark spark in sparks)
            {
                Transform sparkTr = GetTransform(spark, editableTransformResolver);
                if (sparkTr == null)
                    continue;
                
                starts[spark] = new Transformation
                {
                    translation = sparkTr.position,
                    rotation = sparkTr.rotation, 
                    scale = sparkTr.localScale,
                    size = sparkTr is RectTransform rectTr ? rectTr.sizeDelta : Vector2.one
                };
            }
        }

        /// <summary>
        /// Each call works from the stored starts, not from the current pose, so repeated calls
        /// with growing deltas do not compound. Example: start scale (2,1,1) with transformation
        /// scale (1.5,1.5,1) always yields (3,1.5,1). Size in the transformation is ignored, and
        /// actors are written directly without the editable resolver.
        /// </summary>
        public static bool ApplyTransformation(Dictionary<Spark, Transformation> starts, Transformation transformation)
        {
            bool didChangeAnything = false;
            
            foreach ((Spark spark, Transformation start) in starts)
            {
                Transform t = spark.Actor.transform;
                Vector3 previousPosition = t.position;
                Vector3 previousScale = t.localScale;
                Quaternion previousRotation = t.rotation;
                
                t.position = start.translation + transformation.translation;
                t.localScale = Vector3.Scale(start.scale, transformation.scale);
                // Multiplying the delta on the left applies the start rotation first and then the
                // delta rotation in world space.
                t.rotation = transformation.rotation * start.rotation;

                // Equals compares components exactly, unlike Unity's == operator which tolerates
                // tiny differences, so even a minute change to any spark makes the result true.
                didChangeAnything |= !previousPosition.Equals(t.position) || !previousScale.Equals(t.localScale) ||
                                     !previousRotation.Equals(t.rotation);
            }

            return didChangeAnything;
        }

        /// <summary>
        /// Only three corners are projected and passed to the constructor; any fourth corner used
        /// later is supplied by the Parallelogram type, not projected from world space.
        /// </summary>
        public static Parallelogram ToScreenSpace(in Parallelogram value, ITransformationPanel transformationPanel)
        {
            return new Parallelogram
            (
                transformationPanel.WorldToScreenPoint(value.lowerLeft),
                transformationPanel.WorldToScreenPoint(value.lowerRight),
                transformationPanel.WorldToScreenPoint(value.upperLeft)
            );
        }
        
        /// <summary>
        /// Returns false with a default rect when no symbol resolves to a RectTransform; symbols
        /// whose transform is missing or not a RectTransform are skipped.
        /// </summary>
        public static bool TryGetScreenSpaceSymbolBounds(IEnumerable<Symbol> symbols, ITransformationPanel transformationPanel, out Rect bounds, IEditableTransformResolver editableTransformResolver = null)
        {
            bool hasBounds = false;
            bounds = default;
            
            foreach (var symbol in symbols)
            {
                if (GetTransform(symbol, editableTransformResolver) is not RectTransform t)
                {
                    continue;
                }
                
                // All four projected corners are merged, so a rotated rect contributes its full
                // screen footprint and not just two corners.
                var rect = ToScreenSpace(new Parallelogram(t), transformationPanel);

                if (!hasBounds)
                {
                    // Seeding a zero-size rect at a real corner keeps the default rect's origin
                    // out of the union. Example: if the first corner is (100,50), seeding from
                    // default would stretch the bounds down to (0,0).
                    bounds = new Rect(rect.lowerLeft, default);
                    hasBounds = true;
                }
                
                bounds = Encapsulate(bounds, rect.lowerLeft);
                bounds = Encapsulate(bounds, rect.lowerRight);
                bounds = Encapsulate(bounds, rect.upperLeft);
                bounds = Encapsulate(bounds, rect.upperRight);
            }

            return hasBounds;

            // Grows the rect by per-axis min and max. Example: min (10,10), max (20,20) and point
            // (25,5) give min (10,5), max (25,20), size (15,15).
            Rect Encapsulate(Rect rect, Vector2 point)
            {
                Vector2 min = Min(rect.min, point);
                Vector2 max = Max(rect.max, point);
                return new Rect(min, max - min);
            }
        }
        
        /// <summary>
        /// Merges world-space renderer bounds across sparks. Sparks with no transform or no
        /// renderers add nothing, and the first hit seeds the result so the default Bounds at the
        /// origin is never included.
        /// </summary>
        public static bool TryGetRendererBounds (IEnumerable<Spark> sparks, out Bounds bounds, IEditableTransformResolver editableTransformResolver = null)
        {
            bool hasBounds = false;
            bounds = default;
            
            foreach(var spark in sparks)
            {
                Transform t = GetTransform(spark, editableTransformResolver);
                
                if (t == null)
                {
                    continue;
                }
                    
                if(TryGetRendererBounds(t.gameObject, out Bounds sparkBounds))
                {
                    if(hasBounds)
                    {
                        bounds.Encapsulate(sparkBounds);
                    }
                    else
                    {
                        hasBounds = true;
                        bounds = sparkBounds;
                    }
                }
            }

            return hasBounds;
        }
        
        /// <summary>
        /// Collects Renderers on the object and its children and merges their world bounds. It
        /// returns false with default bounds when none are found.
        /// </summary>
        public static bool TryGetRendererBounds (GameObject go, out Bounds bounds)
        {
            bool hasBounds = false;
            bounds = default;

            // The list is static, so it must be emptied before filling and again after use to
            // avoid mixing results or holding references.
            _tempRenderers.Clear();
            go.GetComponentsInChildren(_tempRenderers);

            foreach (Renderer rend in _tempRenderers)
            {
                if(hasBounds)
                {
                    bounds.Encapsulate(rend.bounds);
                }
                else
                {
                    bounds = rend.bounds;
                    hasBounds = true;
                }
            }
            
            _tempRenderers.Clear();
            
            return hasBounds;
        }
        
        /// <summary>
        /// Same merging pattern as TryGetRendererBounds, but over UI Graphics, for selections that
        /// have no renderers.
        /// </summary>
        public static bool TryGetGraphicBounds(IEnumerable<Spark> sparks, out Bounds bounds, IEditableTransformResolver editableTransformResolver = null)
        {
            bool hasBounds = false;
            bounds = default;
            
            foreach(var spark in sparks)
            {
                Transform t = GetTransform(spark, editableTransformResolver);
                
                if (t == null)
                {
                    continue;
                }
                    
                if(TryGetGraphicBounds(t.gameObject, out Bounds sparkBounds))
                {
                    if(hasBounds)
                    {
                        bounds.Encapsulate(sparkBounds);
                    }
                    else
                    {
                        hasBounds = true;
                        bounds = sparkBounds;
                    }
                }
            }

            return hasBounds;
        }
        
        /// <summary>
        /// Each Graphic's RectTransform is turned into a Parallelogram and then into axis-aligned
        /// Bounds before merging, and the first graphic seeds the result.
        /// </summary>
        public static bool TryGetGraphicBounds(GameObject go, out Bounds bounds)
        {
            var hasBounds = false;
            bounds = default;

            _tempGraphics.Clear();
            go.GetComponentsInChildren(_tempGraphics);

            foreach (var graphic in _tempGraphics)
            {
                var rectBounds = new Parallelogram(graphic.rectTransform).GetBounds();

                if(hasBounds)
                {
                    bounds.Encapsulate(rectBounds);
                }
                else
                {
                    bounds = rectBounds;
                    hasBounds = true;
                }
            }
            
            _tempGraphics.Clear();
            
            return hasBounds;
        }
        
        /// <summary>
        /// Call after the drag has changed the actors, while starts still holds the values from
        /// before the drag, since each command runs from that start to the state read here. All
        /// commands go into one undo group.
        /// </summary>
        public static void RecordTransformation (Dictionary<Spark, Transformation> starts, IEditableTransformResolver editableTransformResolver = null)
        {
            UndoManager.StartGroup("Transform Sparks.");
            foreach ((Spark spark, Transformation start) in starts)
            {
                // The resolver is asked to record only while a proxy is in use; a true result
                // means it has taken care of this spark, so no actor command is added.
                if (editableTransformResolver != null
                    && editableTransformResolver.IsUsingEditableProxy
                    && editableTransformResolver.RecordEditableTransform(spark, start))
                {
                    continue;
                }

                if (spark.Actor)
                {
                    // Size is left unset because the apply callback below writes only position,
                    // rotation and scale.
                    var endTransformation = new Transformation();
                    endTransformation.translation = spark.Actor.transform.position;
                    endTransformation.rotation = spark.Actor.transform.rotation;
                    endTransformation.scale = spark.Actor.transform.localScale;

                    // The callback checks Actor again when it runs, so undo or redo on a spark
                    // whose actor is gone does nothing.
                    var cmd = new ModifyValueCommand<Transformation>(start, endTransformation, value =>
                    {
                        if (spark.Actor)
                        {
                            spark.Actor.transform.SetPositionAndRotation(value.translation, value.rotation);
                            spark.Actor.transform.localScale = value.scale;
                        }
                    });
                    UndoManager.RecordChange("Transform " + spark.NameInstance, cmd);

                    if (spark is Symbol symbol)
                    {
                        // Takes the first trait labelled exactly "Size"; symbols without one get
                        // only the transform command.
                        var sizeTrait = symbol.Traits.FirstOrDefault(t => t.Label == "Size");
                        if (sizeTrait != null)
                        {
                            Vector2 endSize = sizeTrait.GetValue<Vector2>();
                            Transformation symbolEndTransformation = new Transformation();
                            symbolEndTransformation.size = endSize;
                            
                            // The end value here carries only size, and the callback writes only
                            // size to the trait, so its other fields stay at their defaults
                            // without effect. The start size is whatever GetStarts captured:
                            // sizeDelta, or (1,1) for a non-rect transform.
                            var symbolCmd = new ModifyValueCommand<Transformation>(start, symbolEndTransformation, value =>
                                {
                                    sizeTrait.SetValue(value.size);
                                }
                            );
                            UndoManager.RecordChange("Resize " + spark.NameInstance, symbolCmd);
                        }
                    }
                }
            }
            // Closes the group opened by StartGroup; every command recorded between the two calls
            // belongs to that group.
            UndoManager.SubmitGroup();
        }
       
        /// <summary>
        /// Order of resolution: a null spark gives null; then the resolver's editable proxy, if it
        /// yields one; then the actor's transform. The proxy is checked here whether or not
        /// IsUsingEditableProxy is set, and Unity's == null makes a destroyed actor count as
        /// missing.
        /// </summary>
        public static Transform GetTransform(Spark spark, IEditableTransformResolver editableTransformResolver)
        {
            if (spark == null)
            {
                return null;
            }

            if (editableTransformResolver != null && editableTransformResolver.TryGetEditableTransform(spark, out RectTransform editableTransform))
            {
                return editableTransform;
            }

            return spark.Actor == null ? null : spark.Actor.transform;
        }
            
        
        /// <summary>
        /// Normalize a Vec2 representing a direction into yaw euler rotation in the XZ plane.
        /// Vector2.up returns 0.
        /// </summary>
        public static float DirectionYaw (Vector2 direction) => (Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg) * -1 + 90;
        
        /// <summary>
        /// Fails only when the magnitude is exactly zero; tiny non-zero vectors are still divided,
        /// unlike DirectionMagnitude, which uses a threshold.
        /// </summary>
        public static bool TryNormalize(Vector3 value, out Vector3 direction, out float magnitude)
        {
            magnitude = value.magnitude;

            if (magnitude == 0)
            {
                direction = default;
                return false;
            }

            direction = value / magnitude;
            return true;
        }

        /// <summary>
        /// Normalize the input vector, and return zero end result if below a the magnitude delta.
        /// </summary>
        public static void DirectionMagnitude(Vector2 value, out Vector2 direction, out float magnitude, float delta = 0.001f)
        {
            // Only the direction is zeroed below the threshold; the magnitude is still reported.
            // Example: (0.0005,0) yields direction zero and magnitude 0.0005.
            magnitude = value.magnitude;
            direction = magnitude > delta ? value / magnitude : default;
        }

        /// <summary>
        /// Snap point to a value in increments of the provided float or an optional origin.
        /// </summary>
        public static float Snap (float point, float cellSize, float origin = 0)
        {
            // Example: Snap(7.3, 2, 1) gives 6.3/2 = 3.15, rounded to 3, then 6 + 1 = 7.
            // Mathf.Round takes the even integer at .5, so Snap(1,2) gives 0 and Snap(3,2) gives
            // 4. A zero cellSize makes the result non-finite, so the original point is returned.
            return ReplaceNonFinite(Mathf.Round((point - origin) / cellSize) * cellSize + origin, point);
        }
        
        /// <summary>
        /// Snap point to a value in increments of the provided float or an optional origin.
        /// </summary>
        public static Vector2 Snap (Vector2 point, Vector2 cellSize, Vector2 origin = default)
        {
            // Division and multiplication are per component, and the fallback is per axis too: a
            // zero cell on one axis leaves only that axis unsnapped.
            return ReplaceNonFinite(Round((point - origin) / cellSize) * cellSize + origin, point);
        }

        /// <summary>
        /// Snap point to a value in increments of the provided Vector3 size desired or an optional origin.
        /// </summary>
        public static Vector3 Snap (Vector3 point, Vector3 cellSize, Vector3 origin = default)
        {
            // Vector3 has no component-wise division operator, so Divide and Vector3.Scale take
            // the place of / and *.
            return ReplaceNonFinite(Vector3.Scale(Round(Divide(point - origin, cellSize)), cellSize) + origin, point);
        }
        
        
        /// <summary>
        /// Create a plane who's normal faces the provided Vector3 ray, and is projected to the targetPlaneNormal.
        /// This can be physically described as a plane which faces the camera, and is intersected by the target plane.
        /// </summary>
        public static Plane PlaneOnRay(Ray ray, Vector3 targetPlaneNormal)
        {
            // The first cross product is perpendicular to both the target normal and the ray. The
            // second puts the plane normal in the span of those two and at right angles to the
            // ray, so the plane contains the ray line through its origin. A ray parallel to
            // targetPlaneNormal makes both products zero.
            var handleNormal = Vector3.Cross(targetPlaneNormal, ray.direction);
            var planeFaced = Vector3.Cross(ray.direction, handleNormal);
            return new Plane(planeFaced, ray.origin);
        }
        
        public static (Vector3 a, Vector3 b) AxisDragHandlePoints(in Ray handle, in Ray startInput, in Ray currentInput)
        {
            // The plane contains the handle axis and faces back along the start input ray. Both
            // input rays are intersected with it, and each hit is then projected onto the handle's
            // axis line, so only movement along the axis remains. If either ray misses, both
            // returned points are zero.
            Plane plan = PlaneOnRay(handle, -startInput.direction);
            if (!TryRaycast(plan, startInput, currentInput, out var a, out var b))
                return default;

            a = Vector3.Project(a - handle.origin, handle.direction) + handle.origin;
            b = Vector3.Project(b - handle.origin, handle.direction) + handle.origin;
            return (a, b);
        }
        
        public static bool TryRaycast(in Plane plane, in Ray rayA, in Ray rayB, out Vector3 hitA, out Vector3 hitB)
        {
            // The non-short-circuit & runs both raycasts so both out values are always assigned;
            // && would leave hitB unassigned whenever the first ray missed.
            return TryRaycast(in plane, rayA, out hitA) & TryRaycast(in plane, rayB, out hitB);
        }

        public static bool TryRaycast(in Plane plane, in Ray ray, out Vector3 hit)
        {
            // Any false result from Plane.Raycast, such as a parallel ray or a hit behind the ray
            // origin, gives a zero hit and false.
            if (!plane.Raycast(ray, out float curveDistance))
            {
                hit = default;
                return false;
            }

            hit = ray.GetPoint(curveDistance);
            return true;
        }
        
        /// <summary>
        /// A zero component in b gives infinity or NaN under float rules; Snap relies on
        /// ReplaceNonFinite to catch that.
        /// </summary>
        public static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        
        public static Vector2 Round(Vector2 value) => new Vector2(Mathf.Round(value.x), Mathf.Round(value.y));
        
        public static Vector3 Round(Vector3 value) => new Vector3(Mathf.Round(value.x), Mathf.Round(value.y), Mathf.Round(value.z));

        /// <summary>
        /// Return provided value, unless provided value NaN or Infinity - then return the replacement (0 by default)
        /// </summary>
        public static float ReplaceNonFinite(float value, float replacement = 0)
        {
            // float.IsFinite is false for NaN and for both infinities.
            return float.IsFinite(value) ? value : replacement;
        }
        
        public static Vector2 ReplaceNonFinite(Vector2 value, Vector2 replacement = default)
        {
            return new Vector2(float.IsFinite(value.x) ? value.x : replacement.x, float.IsFinite(value.y) ? value.y : replacement.y);
        }
        
        public static Vector3 ReplaceNonFinite(Vector3 value, Vector3 replacement = default)
        {
            return new Vector3
            (
                float.IsFinite(value.x) ? value.x : replacement.x, 
                float.IsFinite(value.y) ? value.y : replacement.y, 
                float.IsFinite(value.z) ? value.z : replacement.z
            );
        }
        
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
        
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        
        /// <summary>
        /// Corner helpers treat yMax as the top edge, matching Rect's min and max fields.
        /// </summary>
        public static Vector2 UpperLeft(Rect rect) => new Vector2(rect.xMin, rect.yMax);
        
        public static Vector2 LowerRight(Rect rect) => new Vector2(rect.xMax, rect.yMin);
    }
}
