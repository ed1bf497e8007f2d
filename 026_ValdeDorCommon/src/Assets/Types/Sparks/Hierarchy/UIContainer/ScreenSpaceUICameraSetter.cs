/*
 * Publishes one scene camera as the static UICamera: Awake assigns the serialized camera, and the
 * setter copies the main camera's render texture onto it when there is one, then tells
 * OnCameraChange subscribers.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer
{
    public class ScreenSpaceUICameraSetter : MonoBehaviour
    {
        public static Action<Camera> OnCameraChange;
        
        private static Camera _uiCamera;
        public static Camera UICamera
        {
            get => _uiCamera;
            set
            {
                _uiCamera = value;
                if (_uiCamera != null && Camera.main != null && Camera.main.targetTexture != null)
                {
                    _uiCamera.targetTexture = Camera.main.targetTexture;
                }
                OnCameraChange?.Invoke(value);
            }
        }
        
        [SerializeField] private Camera uiCamera;

        private void Awake()
        {
            UICamera = uiCamera;
        }

        private void OnDestroy()
        {
            // Clears the static only if it still holds this component's camera, so a camera set by
            // another setter is kept.
            if (UICamera == uiCamera)
                UICamera = null;
        }
    }
}
