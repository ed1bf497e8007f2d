/*
 * Shows one help entry with a title, body text, a downloaded picture and a video. Values arrive
 * through write-only setters: the image link starts a download that fades the picture in from
 * black, and the group setter moves the video from one VideoPlayerGroup to another. Start gives
 * the video its own render texture, which OnDestroy detaches and then destroys, and enabling or
 * disabling the object adds or removes the video in its group.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Networking;

public class HelpPanelContainer : MonoBehaviour
{
    public string Head
    {
        set => _title.text = value; }

    public string LinkImg
    {
        set => StartCoroutine(GetImage(value));
    }

    public string LinkVid
    {
        set => _video.url = value;
    }

    public string Content
    {
        set
        {
            _content.text = value;
            // The layout is rebuilt immediately so the panel's size follows the new text in the
            // same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }
    }

    public VideoPlayerGroup Group
    {
        get { return _group; }
        set
        {
            // Leaving the old group first stops it from pausing this video; AddPlayer ignores a
            // video it already holds.
            if (_group != null) _group.RemovePlayer(_video);
            if (value != null) value.AddPlayer(_video);
            _group = value;
        }
    }

    private RenderTexture _renderTexture;
    
    [SerializeField] private TMP_Text _title;
    
    [SerializeField] private RawImage _image;

    [SerializeField] private VideoPlayer _video;

    [SerializeField] private TMP_Text _content;

    private VideoPlayerGroup _group;

    private void Start()
    {
        _image.CrossFadeColor(Color.black, 0f, false, false);
        // Each panel creates its own 1280 by 720 texture with no depth buffer, so the videos do
        // not draw into a shared target.
        _renderTexture = new RenderTexture(1280, 720, 0);
        SetVideoTexture(_renderTexture);
    }

    private void OnEnable()
    {
        if (Group != null) Group.AddPlayer(_video);
    }

    private void OnDisable()
    {
        if (Group != null) Group.RemovePlayer(_video);
    }

    private void OnDestroy()
    {
        SetVideoTexture(null);
        Destroy(_renderTexture);
    }

    private IEnumerator GetImage(string url)
    {
        var www = UnityWebRequestTexture.GetTexture(url);
        yield return www.SendWebRequest();
        if (www.isNetworkError || www.isHttpError)
        {
            Debug.LogError(www.error);
        }
        else
        {
            var tex = ((DownloadHandlerTexture)www.downloadHandler).texture;
            _image.texture = tex;
            _image.CrossFadeColor(Color.white, 0.5f, false, false);
        }
    }

    private void SetVideoTexture(RenderTexture renderTexture)
    {
        if (_video == null) return;
        _video.targetTexture = renderTexture;
        var rawImage = _video.GetComponent<RawImage>();
        if (rawImage == null) return;
        rawImage.texture = renderTexture;
    }
}
