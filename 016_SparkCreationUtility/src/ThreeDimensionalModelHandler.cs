/*
 * Loads glTF or GLB files as 3D actors, places each under a holder transform, and frames it with a
 * camera that renders into a lazily created 512x512 render texture. The holder and camera pose is
 * recorded once during Setup and restored before each new actor and on Clear. Pointer drags rotate
 * the holder. Releasing the pointer captures a Texture2D snapshot, which is cached as the preview
 * and passed to the image loader, and any actor change destroys that cache.
 */
using System;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.SparkCreationUtility.Controls;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[Serializable]
public class ThreeDimensionalModelHandler : ModelHandler
{
    [SerializeField]
    private Camera actorCamera;

    [SerializeField]
    private Transform actorHolder;

    private RenderTexture _renderTexture;
    /// <summary>
    /// Owned by this handler: it is destroyed when replaced or when the actor changes.
    /// </summary>
    private Texture2D _actorPreviewSnapshot;
    /// <summary>
    /// Keeps the pose from being recorded twice, so resets return to the scene's starting pose
    /// rather than to one a previous actor left.
    /// </summary>
    private bool _initialViewStateCaptured;
    private Vector3 _initialActorHolderLocalPosition;
    private Quaternion _initialActorHolderLocalRotation;
    private Vector3 _initialActorHolderLocalScale;
    private Vector3 _initialActorCameraPosition;
    private Quaternion _initialActorCameraRotation;
    private float _initialActorCameraNearClipPlane;
    private float _initialActorCameraFarClipPlane;
    private float _initialActorCameraFieldOfView;
    private bool _isDragging;
    private Vector2 _previousMousePosition;

    private const string SPARK_IMAGE_FILENAME = "Preview.png";
    private const int DEFAULT_RENDER_TEXTURE_SIZE = 512;

    public override string[] FileFilters => new [] { "glb", "gltf" };

    public override Texture GetTexture()
    {
        return RenderTexture;
    }

    public override void Setup(RawImage displayOutput, ImageLoaderControl imageLoader,
        TMPro.TMP_InputField optionalTextField = null)
    {
        base.Setup(displayOutput, imageLoader, optionalTextField);

        if (actorCamera != null)
        {
            // Map should NOT be rendered by the actor, it should just be rendered by the canvas.
            actorCamera.cullingMask &= ~(Constants.Layers.MapViewMask | Constants.Layers.MapColliderPreviewMask);
        }
        // The pose is recorded here, before any actor is framed, so resets never restore a pose
        // fitted to an actor.
        CaptureInitialViewState();
    }

    public RenderTexture RenderTexture
    {
        get
        {
            // Returns null without creating anything until both the output image and the camera
            // exist. Once created, the texture has a 24-bit depth buffer and the camera renders
            // into it from then on.
            if (_renderTexture == null)
            {
                if (OutputImage == null || actorCamera == null)
                {
                    return null;
                }

                _renderTexture = new RenderTexture(DEFAULT_RENDER_TEXTURE_SIZE, DEFAULT_RENDER_TEXTURE_SIZE, 24, RenderTextureFormat.ARGB32);
                actorCamera.targetTexture = _renderTexture;
            }
            return _renderTexture;
        }
    }

    public override void SetModelActor(GameObject actor)
    {
        // Destroy is deferred to the end of the frame, so disabling the renderers first keeps the
        // old actor from being drawn in the meantime.
        if (LoadedModel != null)
        {
            // Hide the Actor
            var childRenderers = LoadedModel.GetComponentsInChildren<Renderer>();
            foreach (var childRenderer in childRenderers)
            {
                childRenderer.enabled = false;
            }
            GameObject.Destroy(LoadedModel);
        }

        if (actor == null)
        {
            LoadedModel = null;
            if (_actorPreviewSnapshot != null)
            {
                GameObject.Destroy(_actorPreviewSnapshot);
            }
            _actorPreviewSnapshot = null;
            OnLoadedModelChanged?.Invoke(null);
            return;
        }

        // The order matters. The view reset clears any drag rotation, centering offsets the actor
        // against its pivot, and parenting with worldPositionStays false keeps that local offset
        // under the holder. Framing then works from the actor in its final place.
        ResetViewState();
        CenterModel(actor);
        actor.transform.SetParent(actorHolder, false);
        FocusOn(actorCamera, actor, 1.2f);

        // Replaces the near plane that FocusOn just computed with a much smaller value, so less of
        // the actor can be clipped.
        actorCamera.nearClipPlane = 0.001f;

        LoadedModel = actor;
        if (_actorPreviewSnapshot != null)
        {
            GameObject.Destroy(_actorPreviewSnapshot);
        }
        _actorPreviewSnapshot = null;
        ColliderUtility.RefreshColliderVisuals(LoadedModel);
        OnLoadedModelChanged?.Invoke(actor);
    }

    /// <summary>
    /// A snapshot is rendered only when none is cached, and every actor change clears the cache.
    /// </summary>
    public override Texture2D GetActorPreview()
    {
        if (_actorPreviewSnapshot != null)
        {
            return _actorPreviewSnapshot;
        }

        _actorPreviewSnapshot = CaptureActorPreviewTexture();
        return _actorPreviewSnapshot;
    }

    public void RefreshPreviewSnapshot()
    {
        TakeSnapshotTexture();
    }

    public override Task<GameObject> BuildModel(string file)
    {
        return AssetLoader.LoadActor(file);
    }

    public override void Clear()
    {
        base.Clear();
        SetModelActor(null);
        ResetViewState();
    }

    /// <summary>
    /// The continuation runs on the synchronization context captured at call time, which keeps the
    /// scene calls inside it on the caller's thread. Load faults and exceptions while placing the
    /// actor are logged, not thrown.
    /// </summary>
    public override void OnFileOpened(string file)
    {
        AssetLoader.LoadActor(file).ContinueWith(task =>
        {
            if (task.IsFaulted)
            {
                LogUtility.LogException(task.Exception);
                return;
            }
            try
            {
                var actor = task.Result;
                SetModelPath(file);
                SetModelActor(actor);
            }
            catch (Exception ex)
            {
                LogUtility.LogException(ex);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Fits the bounding sphere into the vertical field of view with the given margin, then backs
    /// the camera off along -Z from the bounds center without changing its rotation. Example:
    /// radius 1, field of view 60 and margin 1.2 give a distance of 1 × 1.2 / sin 30° = 2.4 and a
    /// near plane of 1.4, the front of the sphere.
    /// </summary>
    private static void FocusOn(Camera camera, GameObject focusedObject, float marginPercentage)
    {
        var bounds = focusedObject.GetBoundsWithChildren();
        var radius = bounds.extents.magnitude;
        var distance = radius * marginPercentage / Mathf.Sin(Mathf.Deg2Rad * camera.fieldOfView / 2);
        var position = bounds.center - Vector3.forward * distance;
        camera.transform.position = position;
        camera.nearClipPlane = distance - radius;
    }

    /// <summary>
    /// A horizontal drag yaws the holder about its own up axis. A vertical drag pitches it about
    /// the camera's right axis in world space, so pitch stays screen-relative after yawing. At 0.2
    /// degrees per pixel, a 50-pixel drag turns 10 degrees.
    /// </summary>
    private void RotateModel(Vector2 delta)
    {
        float sensitivity = 0.2f;
        float rotationX = -delta.x * sensitivity;
        actorHolder.transform.Rotate(0, rotationX, 0, Space.Self);
        float rotationY = delta.y * sensitivity;
        Vector3 rotationAxis = actorCamera.transform.right;
        actorHolder.transform.Rotate(rotationAxis, rotationY, Space.World);

        if (actorHolder != null)
        {
            ColliderUtility.RefreshColliderVisuals(actorHolder.gameObject);
        }
    }

    /// <summary>
    /// Records nothing if the holder or camera is missing, and the next ResetViewState tries again.
    /// </summary>
    private void CaptureInitialViewState()
    {
        if (_initialViewStateCaptured)
        {
            return;
        }

        if (actorHolder == null || actorCamera == null)
        {
            return;
        }

        _initialActorHolderLocalPosition = actorHolder.localPosition;
        _initialActorHolderLocalRotation = actorHolder.localRotation;
        _initialActorHolderLocalScale = actorHolder.localScale;
        _initialActorCameraPosition = actorCamera.transform.position;
        _initialActorCameraRotation = actorCamera.transform.rotation;
        _initialActorCameraNearClipPlane = actorCamera.nearClipPlane;
        _initialActorCameraFarClipPlane = actorCamera.farClipPlane;
        _initialActorCameraFieldOfView = actorCamera.fieldOfView;
        _initialViewStateCaptured = true;
    }

    /// <summary>
    /// Restores the recorded pose, field of view and clip planes, and leaves the view as it is when
    /// no pose was recorded.
    /// </summary>
    private void ResetViewState()
    {
        CaptureInitialViewState();

        if (!_initialViewStateCaptured)
        {
            return;
        }

        if (actorHolder == null || actorCamera == null)
        {
            return;
        }

        actorHolder.SetLocalPositionAndRotation(_initialActorHolderLocalPosition, _initialActorHolderLocalRotation);
        actorHolder.localScale = _initialActorHolderLocalScale;
        actorCamera.transform.SetPositionAndRotation(_initialActorCameraPosition, _initialActorCameraRotation);
        actorCamera.nearClipPlane = _initialActorCameraNearClipPlane;
        actorCamera.farClipPlane = _initialActorCameraFarClipPlane;
        actorCamera.fieldOfView = _initialActorCameraFieldOfView;

        if (actorHolder != null)
        {
            ColliderUtility.RefreshColliderVisuals(LoadedModel != null ? LoadedModel : actorHolder.gameObject);
        }
    }

    /// <summary>
    /// Bounds are in world space, so subtracting the actor's position gives the offset of the
    /// visual center from the pivot. Negating that offset places the visual center on an unrotated,
    /// unscaled parent's origin. Example: a pivot at the origin with the bounds centered at (0, 1,
    /// 0) gives a local position of (0, -1, 0).
    /// </summary>
    private void CenterModel(GameObject model)
    {
        var bounds = CalculateBounds(model);
        var center = bounds.center - model.transform.position;
        model.transform.localPosition = -center;
        ColliderUtility.RefreshColliderVisuals(model);
    }

    private Bounds CalculateBounds(GameObject model)
    {
        var renderers = model.GetComponentsInChildren<Renderer>();
        // With no renderers the bounds have zero size at the actor's position, so CenterModel sets
        // the local position to zero.
        if (renderers.Length == 0)
        {
            return new Bounds(model.transform.position, Vector3.zero);
        }

        // Seeded from the first renderer, because a default Bounds would also take in the world
        // origin.
        var bounds = renderers[0].bounds;
        foreach (var r in renderers)
        {
            bounds.Encapsulate(r.bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Writes a fresh snapshot as PNG to Preview.png under the persistent data path, replacing any
    /// earlier file. Nothing is written when no snapshot can be taken or no image loader is set.
    /// </summary>
    private void TakeSnapshotToFile()
    {
        var snapshot = CaptureActorPreviewTexture();
        if (snapshot == null || ImageLoader == null)
        {
            return;
        }

        var texture2D = snapshot;

        byte[] bytes = texture2D.EncodeToPNG();

        String SPARK_IMAGE_FULLPATH = System.IO.Path.Combine(Application.persistentDataPath, SPARK_IMAGE_FILENAME);

        System.IO.File.WriteAllBytes(SPARK_IMAGE_FULLPATH, bytes);
        LogUtility.Log($"[ModelViewerControl] Spark snapshot saved to: {SPARK_IMAGE_FULLPATH}");
    }

    private void TakeSnapshotTexture()
    {
        var snapshot = CaptureActorPreviewTexture();
        if (snapshot == null)
        {
            return;
        }

        // The cached texture is destroyed before it is replaced so old snapshots do not pile up,
        // and the cache is updated even without an image loader.
        if (_actorPreviewSnapshot != null && _actorPreviewSnapshot != snapshot)
        {
            GameObject.Destroy(_actorPreviewSnapshot);
        }
        _actorPreviewSnapshot = snapshot;

        if (ImageLoader == null)
        {
            return;
        }

        ImageLoader.SetChosenImageOutputViewer(snapshot);
    }

    /// <summary>
    /// Each call allocates a new texture, which the caller then owns. The camera's clear flags,
    /// background and culling mask and the active render texture are restored in finally, so the
    /// live view is unaffected even if rendering throws.
    /// </summary>
    private Texture2D CaptureActorPreviewTexture()
    {
        Debug.Log("[CaptureActorPreviewTexture] started.");
        RenderTexture rt = RenderTexture;
        if (rt == null || actorCamera == null)
        {
            Debug.Log("[CaptureActorPreviewTexture] renderTexture or actorCamera == null.");
            return null;
        }

        RenderTexture prevRT = RenderTexture.active;
        CameraClearFlags prevClearFlags = actorCamera.clearFlags;
        Color prevBackgroundColor = actorCamera.backgroundColor;
        int prevCullingMask = actorCamera.cullingMask;
        Texture2D snapshot = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        try
        {
            Debug.Log("[CaptureActorPreviewTexture] reading pixels and applying...");
            // ReadPixels copies from the active render texture, so the camera's target has to be
            // made active before reading.
            RenderTexture.active = rt;
            actorCamera.clearFlags = CameraClearFlags.SolidColor;
            actorCamera.backgroundColor = new Color(prevBackgroundColor.r, prevBackgroundColor.g, prevBackgroundColor.b, 0f);
            int colliderVisualLayer = LayerMask.NameToLayer("ColliderVisual");
            // NameToLayer returns -1 for an undefined layer. Otherwise its bit is cleared (layer 9
            // clears the bit worth 512), keeping collider visuals out of the snapshot.
            if (colliderVisualLayer >= 0)
            {
                actorCamera.cullingMask &= ~(1 << colliderVisualLayer);
            }
            actorCamera.Render();
            snapshot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            snapshot.Apply();
        }
        finally
        {
            Debug.Log("[CaptureActorPreviewTexture] done.");
            actorCamera.clearFlags = prevClearFlags;
            actorCamera.backgroundColor = prevBackgroundColor;
            actorCamera.cullingMask = prevCullingMask;
            RenderTexture.active = prevRT;
        }

        Debug.Log("[CaptureActorPreviewTexture] return snapshot.");
        return snapshot;
    }

    /// <summary>
    /// Ending a drag recaptures the snapshot so the preview matches the final rotation.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        _isDragging = false;
        TakeSnapshotTexture();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        _isDragging = true;
        _previousMousePosition = eventData.position;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_isDragging)
        {
            Vector2 delta = eventData.position - _previousMousePosition;
            _previousMousePosition = eventData.position;
            RotateModel(delta);
        }
    }
}
