/*
 * Base for the model handlers. Setup stores the output image, the image loader and the optional
 * path field, which subclasses then use to load a file, display it and hand out a preview texture.
 * SetModelPath keeps the stored path and the optional field in step without raising the field's
 * change event, and Clear empties both.
 */
using System;
using System.Threading.Tasks;
using ValdeDor.SparkCreationUtility.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public abstract class ModelHandler
{
    protected RawImage OutputImage;
    protected ImageLoaderControl ImageLoader;
    protected TMP_InputField OptionalTextField;

    public GameObject LoadedModel { get; protected set; }

    public string PathToLoadedModel { get; private set; }

    public Action<GameObject> OnLoadedModelChanged;

    /// <summary>
    /// Returns null unless a subclass overrides it.
    /// </summary>
    public virtual string[] FileFilters { get; }

    public virtual void Setup(RawImage displayOutput, ImageLoaderControl imageLoader,
        TMP_InputField optionalTextField = null)
    {
        OutputImage = displayOutput;
        ImageLoader = imageLoader;
        OptionalTextField = optionalTextField;
    }

    public void SetModelPath(string path)
    {
        PathToLoadedModel = path;
        if (OptionalTextField != null)
        {
            OptionalTextField.SetTextWithoutNotify(path);
        }
    }

    public virtual void Clear()
    {
        SetModelPath(string.Empty);
    }

    public abstract Texture GetTexture();

    public abstract void OnFileOpened(string file);

    public abstract void SetModelActor(GameObject actor);

    public abstract Texture2D GetActorPreview();

    public abstract Task<GameObject> BuildModel(string file);
}
