/*
 * Pause button: its Image is enabled only while the linked video is playing, checked again every
 * frame, and a click pauses the video only if it is playing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Image))]
public class ControlsPause : MonoBehaviour, IPointerClickHandler
{
    private Image _image;

    [SerializeField] private VideoPlayer _videoPlayer;

    private void Start()
    {
        _image = GetComponent<Image>();
    }

    private void Update()
    {
        _image.enabled = _videoPlayer.isPlaying;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_videoPlayer.isPlaying)
        {
            _videoPlayer.Pause();
        }
    }
}
