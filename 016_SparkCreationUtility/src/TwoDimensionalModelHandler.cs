/*
 * Handles flat images. A PNG or JPG is loaded into a Texture2D, which is either wrapped in a
 * RawImage GameObject sized to its pixel dimensions or shown directly on the output image. The
 * texture also serves as the preview, and Clear drops both the path and the texture.
 */
using System;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.SparkCreationUtility.Controls;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class TwoDimensionalModelHandler : ModelHandler
{
    private Texture2D _texture;

    public override string[] FileFilters => new[] { "png", "jpg" };

    public override Texture GetTexture()
    {
        return _texture;
    }

    public override Texture2D GetActorPreview()
    {
        return _texture;
    }

    public override async Task<GameObject> BuildModel(string file)
    {
        var texture = await AssetLoader.LoadImage(file);
        return BuildModelFromTexture(texture);
    }

    /// <summary>
    /// Null actors and actors without a RectTransform are ignored. A valid actor is parented under
    /// the output image with its local layout kept, and the old model is destroyed unless it is the
    /// same object.
    /// </summary>
    public override void SetModelActor(GameObject actor)
    {
        if (actor == null)
        {
            return;
        }
        if (actor.transform is RectTransform rectTransform)
        {
            rectTransform.SetParent(OutputImage.rectTransform, false);

            if (LoadedModel != null && LoadedModel != actor)
            {
                GameObject.Destroy(LoadedModel);
            }

            LoadedModel = actor;
            OnLoadedModelChanged?.Invoke(actor);
        }
    }

    public override void OnFileOpened(string file)
    {
        AssetLoader.LoadImage(file, tex =>
        {
            SetModelPath(file);
            SetModelTexture(tex);
        }, true);
    }

    /// <summary>
    /// Destroys the previous model, then either clears the output and loader for a null texture or
    /// builds a new wrapper model. That wrapper is stored but not parented, and
    /// OnLoadedModelChanged is not raised here.
    /// </summary>
    public void SetModelTexture(Texture2D texture)
    {
        if (LoadedModel != null)
        {
            GameObject.Destroy(LoadedModel);
        }

        if (texture == null)
        {
            LoadedModel = null;
            _texture = null;
            OutputImage.texture = null;
            ImageLoader.SetChosenImageOutputViewer(null);
            return;
        }

        var model = BuildModelFromTexture(texture);
        LoadedModel = model;
        _texture = texture;
        OutputImage.texture = texture;
        ImageLoader.SetChosenImageOutputViewer(texture);
    }

    private static GameObject BuildModelFromTexture(Texture2D texture)
    {
        var model = new GameObject(texture.name, typeof(RectTransform));
        var rt = model.transform as RectTransform;
        if (rt != null)
        {
            // Example: a 256x128 texture gives a rect 256 wide and 128 tall.
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, texture.width);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, texture.height);
        }

        var image = model.AddComponent<RawImage>();
        image.texture = texture;
        return model;
    }

    public override void Clear()
    {
        base.Clear();
        SetModelTexture(null);
    }
}
