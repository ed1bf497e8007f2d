/*
 * Turns the spark's actor into a screen-space overlay canvas whose UI content lives in a child
 * "Content" rect managed by a UIContainer. Initialize adds the canvas, raycaster and scaler, makes
 * this the static Instance while activated, builds or rebinds the container, then adds the canvas
 * size, contained spark GUIDs and visibility traits. A canvas size change goes through the trait
 * setter to the container, the scaler's reference resolution and OnCanvasSizeChanged.
 * SetCanvasCamera can later switch the canvas to camera mode, and OpenCloseUIForEditing shows the
 * actor or puts the content back under its source transform.
 */
using System;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI.Extensions;
using UnityEngine.TextCore;
using UnityEngine.UI;
using Newtonsoft.Json.Converters;
using UnityEngine.Assertions;

namespace ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer
{
    public class ScreenSpaceUISpark : Spark, IHoldUIContainer
    {
        /// <summary>
        /// Set when this spark activates, restored to the previous value on deactivation, and
        /// cleared in Destroy only if it still points here.
        /// </summary>
        public static ScreenSpaceUISpark Instance;
        internal bool _isBeingEdited = false;

        public Action<Vector2> OnCanvasSizeChanged { get; set; }
        
        public UIContainer Container { get; set; }
        
        public TraitAnonymous<Vector2> CanvasResolution { get; set; }
        /// <summary>
        /// The same list is handed to the UIContainer in SetupContainer, so the trait and the
        /// container share one set of GUIDs.
        /// </summary>
        public TraitList<string> SparkGuidsContained { get; } = UIContainer.CreateSparkGuidsContainedTrait();

        /// <summary>
        /// Prefers the container's name; the setter writes the container and the base so the two
        /// stay equal.
        /// </summary>
        public override string NameInstance
        {
            get
            {
                return Container?.Name ?? base.NameInstance;
            }
            set
            {
                if (Container != null)
                {
                    Container.Name = value;
                }
                base.NameInstance = value;
            }
        }

        internal TraitAnonymous<bool> _isVisibleTrait;
        internal TraitAnonymous<float> CanvasPlaneDistance;

        private CanvasScaler _scaler;
        private Canvas _canvas;

#pragma warning disable IDE0051 // Remove unused private members
        protected override void Initialize()
        {
            IsDeletable = false;
            
            // Captured by both lambdas: if A is Instance and B activates, Instance becomes B with
            // A saved, and B's deactivation puts A back.
            ScreenSpaceUISpark previousInstance = null;
            WhenActivated(() =>
            {
                previousInstance = Instance;
                Instance = this;
            }, () =>
            {
                Instance = previousInstance;
            });
            
            _canvas = Actor.GetOrAddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            Actor.GetOrAddComponent<GraphicRaycaster>();

            _scaler = Actor.GetOrAddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            this.EnforceMutualExclusivity<ScreenSpaceUISpark>();
            
            // Must run before the canvas size trait is built, because that trait's getter and
            // setter dereference Container.
            SetupContainer();

            // The null is cast to string to pick the single-former-name constructor over the
            // string[] one.
            CanvasResolution = new TraitCanvasSize(() => Container.CanvasResolution, value =>
            {
                Container.CanvasResolution = value;
                
                if (_scaler)
                {
                    _scaler.referenceResolution = value;
                }
                OnCanvasSizeChanged?.Invoke(value);
            }, (string)null);
            // Assigning through the setter pushes 1920x1080 to the container, the scaler and any
            // OnCanvasSizeChanged listener at once.
            CanvasResolution.Value = new Vector2(1920, 1080);
            AddTrait(typeof(IHoldUIContainer), CanvasResolution);

            // Stored on the canvas itself; Unity uses planeDistance only when the canvas is in
            // ScreenSpaceCamera mode.
            CanvasPlaneDistance = new TraitAnonymous<float>("Canvas Plane Distance", () => _canvas.planeDistance, val => _canvas.planeDistance = val);
            CanvasPlaneDistance.Value = 1.5f;
            
            AddTrait(typeof(IHoldUIContainer), SparkGuidsContained);

            // The setter is Actor.SetActive, so changing this trait shows or hides the whole
            // canvas; it is created as true.
            _isVisibleTrait = new TraitAnonymous<bool>("Is Active UI", Actor.SetActive, true);
            AddTrait(typeof(ScreenSpaceUISpark), _isVisibleTrait);
            
            ActorUtils.SetLayerRecursively(Actor, LayerMask.NameToLayer("UI"));
        }
#pragma warning restore IDE0051 // Remove unused private members

        protected override void DeInitialize()
        {

        }

        /// <summary>
        /// Returns without effect if called before Initialize has created the canvas.
        /// </summary>
        public void SetCanvasCamera(Camera camera)
        {
            if (_canvas == null)
            {
                return;
            }
            _canvas.renderMode = RenderMode.ScreenSpaceCamera;
            _canvas.worldCamera = camera;
        }

        private void SetupContainer()
        {
            // Reuses an existing "Content" child when the actor already has one, otherwise creates
            // it as a RectTransform child.
            var contentContainer = Actor.transform.Find("Content");
            if (contentContainer == null)
            {
                contentContainer = new GameObject("Content", typeof(RectTransform)).transform;
                contentContainer.SetParent(Actor.transform, false);
            }

            if (contentContainer is not RectTransform )
            {
                // A plain Transform child is given a RectTransform so FillParentWithRect has a
                // rect to stretch.
                contentContainer = contentContainer.gameObject.AddComponent<RectTransform>();
            }

            contentContainer.gameObject.FillParentWithRect();
            
            // New container
            if (Container == null)
            {
                // A new container wraps the content rect and shares SparkGuidsContained with this
                // spark.
                Container = new UIContainer(contentContainer, SparkGuidsContained);
                return;
            }
            
            // An existing container is rebound: its source becomes the content's parent, the
            // actor, and its container becomes the content rect.
            Container.SourceTransform = contentContainer.parent; 
            Container.ContainerTransform = contentContainer;
        }

        public override void Destroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            Container.DestroyContainer();
            base.Destroy();
        }
 
        //Dev Extras
        public void OpenCloseUIForEditing(bool active)
        {
            // The flag is recorded before any early return, whatever happens next.
            _isBeingEdited = active;
            if (active)
            {
                // Opening shows the actor only if the visibility trait says it is visible, rather
                // than forcing it on.
                Actor.SetActive(_isVisibleTrait.Value);
                return;
            }
            // Closing does nothing more when either the content or its source transform is
            // missing.
            if (Container.ContainerTransform == null)
            {
                return;
            }

            if (Container.SourceTransform == null)
            {
                return;
            }

            // When the content is the actor itself there is nothing to reparent, so the actor is
            // just hidden.
            if (Actor != null && Container.ContainerTransform == Actor.transform)
            {
                Actor.SetActive(false);
                return;
            }

            // Puts the content back under its source with local values kept, then gives it the
            // source's layer.
            Container.ContainerTransform.SetParent(Container.SourceTransform, false);

            if (Container.ContainerTransform.gameObject.layer != Container.SourceTransform.gameObject.layer )
            {
                Container.ContainerTransform.gameObject.layer = Container.SourceTransform.gameObject.layer;
            }
        }
    }
}
