/*
 * Play button, the mirror of the pause button: its Image is enabled only while the video is not
 * playing, checked every frame, and a click starts a stopped video.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Image))]
public class ControlsPlay : MonoBehaviour, IPointerClickHandler
{
    private Image _image;

    [SerializeField] private VideoPlayer _videoPlayer;

    private void Start()
    {
        _image = GetComponent<Image>();
    }

    private void Update()
    {
        _image.enabled = !_videoPlayer.isPlaying;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!_videoPlayer.isPlaying)
        {
            _videoPlayer.Play();
        }
    }
}
