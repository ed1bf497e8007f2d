/*
 * Wraps a file-browser button around two model handlers, one for 3D models and one for 2D images,
 * and routes most calls to whichever one the Mode field selects. EnsureSetup hands both handlers
 * the shared RawImage, image loader and optional text field once, and the preview getter calls it
 * before reading. A file picked in the browser goes through FileOpened to the active handler.
 * Pointer press, release and drag reach the 3D handler only in 3D mode. Both handlers'
 * model-changed events are relayed through one public event, so listeners hear changes from either
 * handler whatever the mode.
 */
namespace ValdeDor.SparkCreationUtility.Controls
{
    using ValdeDor.Common.Assets;
    using ValdeDor.Common.UI;
    using GLTFast.Loading;
    using GLTFast.Schema;
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using ValdeDor.Common.Manager;
    using TMPro;
    using Unity.Collections;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using ValdeDor.Common.Utilities;
    using ValdeDor.Common.Utilities.UI.ParamControls;

    /// <summary>
    /// Implements the EventSystem pointer interfaces so the press, release and drag methods below
    /// are called when this object's UI is hit.
    /// </summary>
    public class ModelViewerControl : FileBrowserButton, IPointerDownHandler, IEventSystemHandler, IPointerUpHandler, IDragHandler
    {
        /// <summary>
        /// RawImage that shows the active handler's texture; while it is unassigned, EnsureSetup
        /// returns early and neither handler is set up.
        /// </summary>
        [Header("ModelViewerControl")]
        [Space]
        [SerializeField]
        private RawImage displayOutput;
        [SerializeField]
        private ImageLoaderControl _imageLoader;
        [Space]
        [SerializeField]
        private ThreeDimensionalModelHandler threeDimensionalModelHandler;
        [SerializeField]
        private TwoDimensionalModelHandler twoDimensionalModelHandler;
        [Space]
        [Header("Optional")]
        [SerializeField]
        private TMP_InputField optionalTextField;
        [SerializeField]
        private Graphic rotateIcon;
        /// <summary>
        /// Raised with the new model whenever either handler reports a change, including the
        /// handler of the inactive mode.
        /// </summary>
        public System.Action<GameObject> OnLoadedModelChanged;
        /// <summary>
        /// These follow the active handler, so their values change when SetMode switches Mode.
        /// </summary>
        public GameObject LoadedModel => this.modelHandler.LoadedModel;
        public string PathToLoadedModel => this.modelHandler.PathToLoadedModel;
        ///////// Model Thumbnail
        public GameObject LoadedImageModel => this.twoDimensionalModelHandler.LoadedModel;
        public string PathToLoadedImage => this.twoDimensionalModelHandler.PathToLoadedModel;
        public Texture2D LoadedImage => this.twoDimensionalModelHandler.GetActorPreview();
        /// <summary>
        /// True only when a model object exists and its path is not null, empty or whitespace; a
        /// model set without a path counts as not loaded.
        /// </summary>
        public bool HasLoadedActor => this.modelHandler.LoadedModel != null && !string.IsNullOrWhiteSpace(this.modelHandler.PathToLoadedModel);
        /// <summary>
        /// Mode defaults to ThreeDimensional, the enum's first member, so the 3D handler is active
        /// until SetMode changes it.
        /// </summary>
        private ModelHandler modelHandler => this.Mode == ModelViewerMode.ThreeDimensional ? this.threeDimensionalModelHandler : this.twoDimensionalModelHandler;

        public Texture2D ActorPreview
        {
            get
            {
                // Setup has to run first, since the handlers receive the display, loader and text
                // field only through Setup.
                this.EnsureSetup();
                return this.modelHandler.GetActorPreview();
            }
        }

        private bool _isSetup;

        private void Awake()
        {
            // Subscribing here and unsubscribing in OnDestroy ties the relay to this object's
            // lifetime, so a destroyed viewer is not called by handlers that outlive it.
            this.SubscribeModelHandlerEvents();
        }

        private void OnDestroy()
        {
            this.UnsubscribeModelHandlerEvents();
        }

        private void SubscribeModelHandlerEvents()
        {
            if (this.threeDimensionalModelHandler != null)
            {
                this.threeDimensionalModelHandler.OnLoadedModelChanged += this.ModelHandlerEventTrigger;
            }

            if (this.twoDimensionalModelHandler != null)
            {
                this.twoDimensionalModelHandler.OnLoadedModelChanged += this.ModelHandlerEventTrigger;
            }
        }

        private void UnsubscribeModelHandlerEvents()
        {
            if (this.threeDimensionalModelHandler != null)
            {
                this.threeDimensionalModelHandler.OnLoadedModelChanged -= this.ModelHandlerEventTrigger;
            }

            if (this.twoDimensionalModelHandler != null)
            {
                this.twoDimensionalModelHandler.OnLoadedModelChanged -= this.ModelHandlerEventTrigger;
            }
        }

        private void ModelHandlerEventTrigger(GameObject actor)
        {
            this.OnLoadedModelChanged?.Invoke(actor);
        }

        internal void RefreshThreeDimensionalPreviewSnapshot(GameObject actor)
        {
            // Skips the refresh unless the 3D view is active and the given actor is the one it
            // currently shows; a null or replaced actor does nothing.
            if (this.Mode != ModelViewerMode.ThreeDimensional || actor == null || this.LoadedModel != actor || this.threeDimensionalModelHandler == null)
            {
                return;
            }

            this.threeDimensionalModelHandler.RefreshPreviewSnapshot();
        }

        public Task<GameObject> BuildActorForFile(string file)
        {
            // Takes the extension without its dot, so "model.png" gives "png", to match the
            // handlers' filter lists.
            string fileExtension = Path.GetExtension(file).Replace(".", "");
            // The 2D list is tried first, so an extension listed by both handlers builds through
            // the 2D handler, whatever the current Mode.
            if (this.twoDimensionalModelHandler.FileFilters.Contains(fileExtension))
            {
                return this.twoDimensionalModelHandler.BuildModel(file);
            }

            if (this.threeDimensionalModelHandler.FileFilters.Contains(fileExtension))
            {
                return this.threeDimensionalModelHandler.BuildModel(file);
            }

            // Unsupported types come back as a faulted task rather than a thrown exception, so the
            // error surfaces when the caller awaits.
            return Task.FromException<GameObject>(
                new ArgumentException($"File {file} of type {fileExtension} is not valid"));
        }

        public void SetMode(ModelViewerMode mode)
        {
            this.EnsureSetup();
            // Read before Mode changes so the path comes from the handler of the mode being left.
            string previousPath = this.modelHandler.PathToLoadedModel;
            this.Mode = mode;
            // The browser filters switch to the new handler's list before ClearIfOldPathNotValid
            // runs, because that check reads these filters.
            fileBrowserFilters = this.modelHandler.FileFilters;
            if (this.rotateIcon != null)
            {
                this.rotateIcon.enabled = this.Mode == ModelViewerMode.ThreeDimensional;
            }
            
            this.ClearIfOldPathNotValid(previousPath);
            if (this.displayOutput != null)
            {
                // Points the display at the new handler's texture so the old mode's image is not
                // left showing.
                this.displayOutput.texture = this.modelHandler.GetTexture();
            }
        }

        private void ClearIfOldPathNotValid(string previousPath)
        {
            if (string.IsNullOrEmpty(previousPath))
            {
                return;
            }

            string fileExtension = Path.GetExtension(previousPath).Replace(".", "");
            // In 2D mode a "kindling" path is kept even if the 2D filters do not list that
            // extension.
            if (this.Mode == ModelViewerMode.TwoDimensional && fileExtension == "kindling")
            {
                return;
            }

            // When the new mode's filters do not accept the old file type, the active handler's
            // path, the 3D actor and the 2D texture are all cleared.
            if (!this.fileBrowserFilters.Contains(fileExtension))
            {
                this.modelHandler.SetModelPath(string.Empty);
                this.threeDimensionalModelHandler.SetModelActor(null);
                this.twoDimensionalModelHandler.SetModelTexture(null);
            }
        }
        
        private void Start()
        {
            this.EnsureSetup();
            if (this.Mode == ModelViewerMode.ThreeDimensional && this.displayOutput != null)
            {
                this.displayOutput.texture = this.threeDimensionalModelHandler.RenderTexture;
            }

            // Browser results reach the active handler only once Start has run, since this
            // subscription is made here.
            this.OnFileBrowserClosed += this.FileOpened;
        }

        private void EnsureSetup()
        {
            // Runs at most once; later calls return straight away.
            if (this._isSetup)
            {
                return;
            }

            // Without a display there is nothing to hand the handlers, so setup is put off and
            // _isSetup stays false, letting a later call try again.
            if (this.displayOutput == null)
            {
                return;
            }

            if (this.threeDimensionalModelHandler != null)
            {
                this.threeDimensionalModelHandler.Setup(this.displayOutput, this._imageLoader, this.optionalTextField);
            }

            if (this.twoDimensionalModelHandler != null)
            {
                this.twoDimensionalModelHandler.Setup(this.displayOutput, this._imageLoader, this.optionalTextField);
            }

            this._isSetup = true;
        }

        public enum ModelViewerMode
        {
            ThreeDimensional,
            TwoDimensional,
        }

        /// <summary>
        /// SetMode also updates the filters, rotate icon and display; writing this field directly
        /// changes only which handler is used.
        /// </summary>
        internal ModelViewerMode Mode;

        protected override void FileOpened(string file)
        {
            // Null or empty browser results are ignored, so the current model is kept.
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            this.modelHandler.OnFileOpened(file);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Rotation input is forwarded only in 3D mode; in 2D mode presses, releases and drags
            // are ignored.
            if (this.Mode == ModelViewerMode.TwoDimensional)
            {
                return;
            }
            
            this.threeDimensionalModelHandler.OnPointerDown(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (this.Mode == ModelViewerMode.TwoDimensional)
            {
                return;
            }
            
            this.threeDimensionalModelHandler.OnPointerUp(eventData);
        }
        
        public void OnDrag(PointerEventData eventData)
        {
            if (this.Mode == ModelViewerMode.TwoDimensional)
            {
                return;
            }
            
            this.threeDimensionalModelHandler.OnDrag(eventData);
        }

        /// <summary>
        /// Acts on the active handler only; the other mode's handler keeps its own path.
        /// </summary>
        public void SetModelPath(string sparkActorPath)
        {
            this.modelHandler.SetModelPath(sparkActorPath);
        }

        public void SetModelActor(GameObject sparkActor)
        {
            this.modelHandler.SetModelActor(sparkActor);
        }

        public void ClearLoadedModel()
        {
            this.EnsureSetup();
            // Clears both handlers regardless of Mode, then refreshes the display from the active
            // one.
            if (this.threeDimensionalModelHandler != null)
            {
                this.threeDimensionalModelHandler.Clear();
            }

            if (this.twoDimensionalModelHandler != null)
            {
                this.twoDimensionalModelHandler.Clear();
            }

            if (this.displayOutput != null)
            {
                this.displayOutput.texture = this.modelHandler.GetTexture();
            }
        }
    }
}
