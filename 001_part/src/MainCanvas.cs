/*
 * Gives each of two canvases a render texture sized from its rect, sets it as that canvas camera's
 * target and as a RawImage's texture, so the image shows what the camera draws; the button
 * handlers only log.
 */
using UnityEngine;
using UnityEngine.UI;


public class MainCanvas : MonoBehaviour
{

    [SerializeField] private Canvas _worldSpaceCanvas;
    [SerializeField] private Canvas _screenSpaceCanvas;
    [SerializeField] private RawImage _worldSpaceImage;
    [SerializeField] private RawImage _screenSpaceImage;

    private void Start()
    {
        var screenSpaceRect = _screenSpaceCanvas.transform as RectTransform;
        // Sizes are truncated to whole pixels and read once at Start, with a 32-bit depth buffer.
        var screenSpaceRenderTexture = new RenderTexture((int) screenSpaceRect.rect.width, (int) screenSpaceRect.rect.height, 32);
        var worldSpaceRect = _worldSpaceCanvas.transform as RectTransform;
        var worldSpaceRenderTexture = new RenderTexture((int) worldSpaceRect.rect.width, (int) worldSpaceRect.rect.height, 32);
        
        // The chained assignment gives the camera and the image the same texture object.
        _worldSpaceImage.texture =  _worldSpaceCanvas.worldCamera.targetTexture = worldSpaceRenderTexture;
        _screenSpaceImage.texture = _screenSpaceCanvas.worldCamera.targetTexture = screenSpaceRenderTexture;
    }


    public void ClickedScreenSpaceButton()
    {
        Debug.LogWarning("CLICKED SCREEN SPACE!!");
    }

    public void ClickedWorldSpaceButton()
    {
        Debug.LogWarning("CLICKED WORLD SPACE!!");
    }

    void Update()
    {
        
    }
}
