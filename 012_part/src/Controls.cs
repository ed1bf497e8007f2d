/*
 * Shows the video controls only while the pointer is over this area, and keeps the video's
 * RawImage hidden until the player reports it has started. Start makes the child Images
 * transparent at once, the pointer handlers fade them in or out over half a second, and the
 * started event, subscribed only while enabled, makes the video visible.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Image))]
public class Controls : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private RawImage _videoPlayerImage => _videoPlayer.GetComponent<RawImage>();
    private Image[] _controls;
    [SerializeField] private VideoPlayer _videoPlayer;

    private void Start()
    {
        // This also picks up this object's own required Image, because GetComponentsInChildren
        // searches the object itself too.
        _controls = GetComponentsInChildren<Image>();
        foreach (Image img in _controls)
        {
            img.CrossFadeAlpha(0, 0, false);
        }
        _videoPlayerImage.color = Color.clear;
    }

    private void OnEnable()
    {
        _videoPlayer.started += OnVideoStarted;
    }

    private void OnDisable()
    {
        _videoPlayer.started -= OnVideoStarted;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        foreach (Image img in _controls)
        {
            img.CrossFadeAlpha(1, 0.5f, false);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        foreach (Image img in _controls)
        {
            img.CrossFadeAlpha(0, 0.5f, false);
        }
    }

    private void OnVideoStarted(VideoPlayer source)
    {
        _videoPlayerImage.color = Color.white;
    }
}
