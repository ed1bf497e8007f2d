/*
 * A drag handle that uniformly scales the current selection about the screen position of its
 * bounds' center. OnBeginDrag stores the selected sparks in _starts and finds the pivot from
 * renderer bounds, falling back to graphic bounds. If the panel is also an
 * IEditableTransformResolver, it opens an editable-transform session. OnDrag turns pointer
 * movement along the start direction from the pivot into one factor and applies it to each spark's
 * stored scale or size. OnEndDrag records undo from the stored starts and ends the session;
 * OnDisable also ends it if the drag is cut short.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Modalities.Content
{
    class UniformScaleHandle2D : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Must hold a component implementing ITransformationPanel; OnValidate clears it otherwise,
        /// and Awake reads it, so it has to be assigned.
        /// </summary>
        [SerializeField] GameObject worldToScreenPointHandler;
        [SerializeField] private PointerEventData.InputButton inputButton;
        
        /// <summary>
        /// Choose which axes receive the factor; z is scaled only on the localScale path in OnDrag.
        /// </summary>
        [SerializeField] private bool affectHorizontal = true;
        [SerializeField] private bool affectVertical = true;
        
        /// <summary>
        /// False when the selection has no renderer or graphic bounds; OnDrag and the undo
        /// recording both do nothing then.
        /// </summary>
        private bool hasPivot;
        
        Vector2 _mouseStart;
        Vector2 _mousePivot;
        /// <summary>
        /// Holds the raw factor from the latest drag event, before the 0.01 floor is applied.
        /// </summary>
        float _multiplierDebug;
        readonly Dictionary<Spark, Transformation> _starts = new Dictionary<Spark, Transformation>();

        ITransformationPanel _transformationPanel;
        /// <summary>
        /// Non-null only while an editable-transform session is open, so EndTransformEdit can end
        /// it exactly once.
        /// </summary>
        IEditableTransformResolver _activeEditResolver;

        void OnValidate()
        {
            if (worldToScreenPointHandler != null && worldToScreenPointHandler.GetComponent<ITransformationPanel>() == null)
            {
                LogUtility.LogWarning("worldToScreenPointHandler must have a component that implements ITransformationPanel");
                worldToScreenPointHandler = null;
            }
        }

        void Awake()
        {
            _transformationPanel = worldToScreenPointHandler.GetComponent<ITransformationPanel>();
        }
        
        public void OnBeginDrag (PointerEventData eventData)
        {
            // Events from other buttons are ignored here and in the other drag callbacks.
            if(eventData.button != inputButton) return;
            _mouseStart = eventData.position;
            _starts.Clear();
            var editableTransformResolver = _transformationPanel as IEditableTransformResolver;
            if (editableTransformResolver != null)
            {
                // Closes any session still open from an earlier drag, so each begin is paired with
                // one end.
                EndTransformEdit();
                _activeEditResolver = editableTransformResolver;
                _activeEditResolver.BeginEditableTransformEdit();
            }

            TransformHandleUtility.GetStarts(Singleton<StateManager>.Instance.Assets.SelectedSparks, _starts, editableTransformResolver);
            // World-space bounds center projected to screen; graphic bounds are used only when no
            // renderer bounds exist.
            hasPivot = TransformHandleUtility.TryGetRendererBounds ( _starts.Keys, out var bounds, editableTransformResolver);
            if(!hasPivot)
                hasPivot = TransformHandleUtility.TryGetGraphicBounds ( _starts.Keys, out bounds, editableTransformResolver);

            if (hasPivot)
                _mousePivot = _transformationPanel.WorldToScreenPoint(bounds.center);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if(eventData.button != inputButton) return;
            if (!hasPivot) return;
            
            // Example: pivot (100,100) and drag start (200,100) give direction (1,0) and magnitude
            // 100. Pointer at (250,130) gives dot 150, so the factor is 1.5. A start within 0.001
            // of the pivot gives a zero direction, which drops the factor to the 0.01 floor.
            TransformHandleUtility.DirectionMagnitude(_mouseStart - _mousePivot, out Vector2 directionStart, out float magnitudeStart);
            var transformValue = eventData.position - _mousePivot;
            float squish = Vector2.Dot(directionStart, transformValue) / magnitudeStart;
            _multiplierDebug = squish;
            // Dragging past the pivot makes the dot product negative; the floor keeps scale and
            // size positive and non-zero.
            squish = Mathf.Max(squish, 0.01f);
            var editableTransformResolver = _transformationPanel as IEditableTransformResolver;

            foreach ((Spark spark, Transformation start) in _starts)
            {
                if(spark.Actor)
                {
                    // Sparks with a "Size" trait are resized through their stored rect size, while
                    // other sparks are scaled through localScale.
                    var sizeTrait = spark.Traits.FirstOrDefault (x => x.Label == "Size");
                    
                    // Casting the Vector2 size to Vector3 sets z to 0, which only the localScale
                    // path would use.
                    Vector3 scale = sizeTrait == null ? start.scale : (Vector3)start.size;
                    if (affectHorizontal)
                    {
                        scale.x *= squish;
                    }
                    if (affectVertical)
                    {
                        scale.y *= squish;
                    }

                    if (sizeTrait != null)
                    {
                        // With an active proxy, only the editable RectTransform is resized and the
                        // trait is left untouched for this spark.
                        if (editableTransformResolver != null
                            && editableTransformResolver.IsUsingEditableProxy
                            && editableTransformResolver.TryGetEditableTransform(spark, out RectTransform editableTransform))
                        {
                            editableTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, scale.x);
                            editableTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, scale.y);
                            continue;
                        }

                        // A Size trait of any other type ends the whole update, so the sparks
                        // after it in this event are not changed.
                        if (sizeTrait is not TraitAnonymous<Vector2> sizeBaseTrait)
                        {
                            return;
                        }

                        sizeBaseTrait.SetValue((Vector2)scale);
                    }
                    else
                    {
                        // z always takes the factor, whatever the affect flags, so 3D actors scale
                        // in depth as well.
                        scale.z *= squish;
                        spark.Actor.transform.localScale = scale;   
                    }
                }
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if(eventData.button != inputButton) return;
            // The finally block ends the editable session even when there is no pivot or recording
            // throws.
            try
            {
                if (!hasPivot) return;
                // The stored starts are the pre-drag values; RecordTransformation reads the
                // current state itself.
                TransformHandleUtility.RecordTransformation (_starts, _transformationPanel as IEditableTransformResolver);
            }
            finally
            {
                EndTransformEdit();
            }
        }

        void OnDisable()
        {
            EndTransformEdit();
        }

        /// <summary>
        /// The field is cleared before EndEditableTransformEdit is called, so if that call leads
        /// back here the session is not ended a second time.
        /// </summary>
        void EndTransformEdit()
        {
            if (_activeEditResolver == null)
            {
                return;
            }

            IEditableTransformResolver resolver = _activeEditResolver;
            _activeEditResolver = null;
            resolver.EndEditableTransformEdit();
        }
    }
}
