/*
 * Loads a texture from a path or URL with UnityWebRequest and shows it on a RawImage or an Image.
 * Setup stores the target graphic and how to display it. BeginPullTexture, or Start when
 * TexturePath is already set, hides the graphic by making its colour clear, then starts the
 * request. On success it assigns the texture and restores the colour. Only one request runs per
 * component, and the component destroys itself when the request ends.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    public class TextureFetchComponent : MonoBehaviour
    {
        public string TexturePath;
        public RawImage RawImageComponent;
        public RawImageSettings _rawImageSettings;

        [SerializeField]
        private Vector4 _uvRect;

        public Image ImageComponent;

        [SerializeField]
        private SpriteSettings _spriteSettings;

        UnityWebRequest _request;

        void Start()
        {
            // Skips when BeginPullTexture was called before Start, so a path set in the inspector
            // does not start a second request.
            if(_request == null && !string.IsNullOrEmpty(TexturePath))
            {
                BeginPullTexture(TexturePath);
            }
        }

        public void Setup(RawImage graphic, Vector4 uvRect)
        {
            RawImageComponent = graphic;
            _uvRect = uvRect;
        }

        public void Setup(Image graphic, SpriteSettings spriteSettings)
        {
            ImageComponent = graphic;
            _spriteSettings = spriteSettings;
        }

        public void BeginPullTexture(string path)
        {
            if (_request != null)
            {
                // If this was called before the fold was able to be executed, we should not attempt to download it again.
                return;
            }

            // RawImageComponent takes precedence when both targets are set, and the same order
            // decides which graphic receives the texture.
            Graphic graphic = (Graphic) RawImageComponent ?? ImageComponent;
            Color formerColor = Color.white;

            if(graphic)
            {
                formerColor = graphic.color;
                graphic.color = Color.clear;
            }

            TexturePath = path;
            _request = UnityWebRequestTexture.GetTexture(path);
            _request.SendWebRequest().completed += (o) =>
            {
                // On failure only the error is logged, and the graphic keeps the clear colour set
                // above.
                if (_request.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log(_request.error);
                }
                else
                {
                    if (RawImageComponent)
                    {
                        RawImageComponent.texture = DownloadHandlerTexture.GetContent(_request);
                        RawImageComponent.color = formerColor;
                        _rawImageSettings?.Load(RawImageComponent);
                        // The Vector4 is read as x, y, width and height of the UV rectangle. It is
                        // applied after _rawImageSettings, so it is the value that remains.
                        RawImageComponent.uvRect = new Rect(_uvRect.x, _uvRect.y, _uvRect.z, _uvRect.w);
                    }
                    else if(ImageComponent)
                    {
                        Texture2D addedTexture = DownloadHandlerTexture.GetContent(_request);
                        
                        ImageComponent.sprite = _spriteSettings.CreateSprite(addedTexture);
                        // Both paths restore the original colour. On the RawImage path,
                        // _rawImageSettings may then override it.
                        ImageComponent.color = formerColor;
                    }
                }

                // Destroy is deferred until the end of the frame, so clearing _request afterwards
                // still runs.
                Destroy(this);
                _request = null;
            };
        }
    }
}
