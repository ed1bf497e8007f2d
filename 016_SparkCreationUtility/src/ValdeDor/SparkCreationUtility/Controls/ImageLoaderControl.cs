/*
 * Extends the file browser button to pick an image, show its path in an input field and display it
 * in a raw image, falling back to a default texture. The base class's close event feeds
 * OnBrowserClosed, which writes the path and starts an asynchronous load. The finished texture
 * goes through ShowTexture and UpdateUI, which keep HasCustomImage, ImageLoaded, the placeholder
 * and the clear button in step. The default texture is shown whenever there is no custom image,
 * and clearing goes back to it.
 */
using System;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Controls
{
    public class ImageLoaderControl : FileBrowserButton
    {
        /// <summary>
        /// Raised after a successful load with the file path and the loaded texture. It is not
        /// raised when loading faults.
        /// </summary>
        public Action<(string path, Texture2D image)> OnImageLoaded;
        /// <summary>
        /// Holds whichever texture is on display, including the default one after a reset. It is
        /// null only when no texture is shown.
        /// </summary>
        public Texture2D ImageLoaded { get; private set; }
        public bool HasCustomImage { get; private set; }

        [Space]
        [Header("Output Options")]

        [SerializeField]
        private TMP_InputField chosenFileField;

        [SerializeField]
        private RawImage chosenImageOutput;

        [Space]
        [Header("Optional")]

        [SerializeField]
        private TMP_Text placeholderText;

        [SerializeField]
        private Button clearButton;

        /// <summary>
        /// Tint for the image output when no texture is shown, leaving it almost transparent.
        /// </summary>
        private readonly Color _disabledColor = new(1f, 1f, 1f, 0.1f);
        private Texture2D _defaultTexture;

        protected void Start()
        {
            OnFileBrowserClosed += OnBrowserClosed;
            // The clear button stays hidden until a custom image is shown.
            if (clearButton)
            {
                clearButton.gameObject.SetActive(false);
                clearButton.onClick.AddListener(ResetToDefaultImage);
            }
        }
        
        private void OnDestroy()
        {
            OnFileBrowserClosed -= OnBrowserClosed;
            if (clearButton)
            {
                clearButton.onClick.RemoveListener(ResetToDefaultImage);
            }
        }

        /// <summary>
        /// Sets the texture to be shown in the view if there isn't a custom image present
        /// </summary>
        /// <param name="texture">The image to use as the default</param>
        public void SetDefaultImage(Texture2D texture)
        {
            _defaultTexture = texture;

            // With a custom image on display, the new default is only stored and appears after the
            // next reset.
            if (HasCustomImage)
            {
                return;
            }

            ShowTexture(_defaultTexture, false);
            SetPathTextOutput(string.Empty);
        }

        /// <summary>
        /// Resets the the default (secondary) image that was provided with SetDefaultImage()
        /// </summary>
        public void ResetToDefaultImage()
        {
            HasCustomImage = false;

            SetPathTextOutput(string.Empty);
            ShowTexture(_defaultTexture, false);
        }

        public Texture2D GetImageForExport()
        {
            return ImageLoaded != null ? ImageLoaded : _defaultTexture;
        }

        private void OnBrowserClosed(string file)
        {
            // A null path means the browser closed without a choice, so the current image is kept.
            if (file == null)
            {
                return;
            }

            SetImagePath(file);
        }

        private void SetImagePath(string file)
        {
            if (chosenFileField)
            {
                SetPathTextOutput(file);
            }

            if (chosenImageOutput)
            {
                LoadImage(file);
            }
        }

        private void SetPathTextOutput(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                if (placeholderText)
                {
                    placeholderText.alpha = 1f;
                }
                if (chosenFileField)
                {
                    // SetTextWithoutNotify updates the field without raising its value-changed
                    // events.
                    chosenFileField.SetTextWithoutNotify(string.Empty);
                }
            }
            else
            {
                if (chosenFileField)
                {
                    chosenFileField.SetTextWithoutNotify(file);
                    chosenFileField.ForceLabelUpdate();
                }

                if (placeholderText)
                {
                    placeholderText.alpha = 0f;
                }
            }
        }
        
        public void LoadImage(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                ResetToDefaultImage();
                return;
            }

            // The continuation runs on the caller's synchronization context, which is the Unity
            // main thread when called from there, so the UI can be touched. A current context must
            // exist when LoadImage is called.
            AssetLoader.LoadImage(file).ContinueWith(task =>
            {
                // On failure the exception is logged and the view is left unchanged.
                if (task.IsFaulted)
                {
                    LogUtility.LogException(task.Exception);
                    return;
                }

                SetChosenImageOutputViewer(task.Result);

                OnImageLoaded?.Invoke((file, task.Result));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void SetChosenImageOutputViewer(Texture2D texture)
        {
            // A null texture counts as no custom image and returns to the default.
            if (texture == null)
            {
                ResetToDefaultImage();
                return;
            }

            ShowTexture(texture, true);
        }

        public void SetImageLoaded(Texture2D tex)
        {
            SetChosenImageOutputViewer(tex);
        }

        private void ClearChosenImageOutput()
        {
            if (chosenImageOutput)
            {
                chosenImageOutput.texture = null;
                chosenImageOutput.color = _disabledColor;
            }
        }

        private void ShowTexture(Texture2D texture, bool isCustomImage)
        {
            if (chosenImageOutput)
            {
                if (texture != null)
                {
                    chosenImageOutput.color = UnityEngine.Color.white;
                    chosenImageOutput.texture = texture;
                }
                else
                {
                    ClearChosenImageOutput();
                }
            }

            // Set before UpdateUI, which turns it back to false when the texture is null. For
            // example, resetting with no default texture leaves HasCustomImage false, ImageLoaded
            // null and the output dimmed.
            HasCustomImage = isCustomImage;
            UpdateUI(texture, isCustomImage);
        }

        private void UpdateUI(Texture2D texture, bool isCustomImage)
        {
            if (texture == null)
            {
                if (placeholderText)
                {
                    placeholderText.alpha = 1f;
                }

                if (clearButton)
                {
                    clearButton.gameObject.SetActive(false);
                }

                ImageLoaded = null;
                HasCustomImage = false;
            }
            else
            {
                if (placeholderText)
                {
                    placeholderText.alpha = 0f;
                }

                if (clearButton)
                {
                    // Only a custom image offers the clear button; a default texture keeps it
                    // hidden.
                    clearButton.gameObject.SetActive(isCustomImage);
                }

                ImageLoaded = texture;
            }
        }
    }
}
