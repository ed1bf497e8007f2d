/*
 * Every frame, resizes its own RectTransform to a fixed expansion plus the summed sizeDelta of its
 * direct RectTransform children, so the container follows its content.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class AutoSize : MonoBehaviour
    {
        [SerializeField] private Vector2 _expansion = Vector2.zero;

        private RectTransform _rectTransform;

        private void Start()
        {
            _rectTransform = GetComponent<RectTransform>();
        }

        private void Update()
        {
	        var s = _expansion;
            foreach (var child in transform)
            {
                if (!(child is RectTransform childTransform))
                {
                    continue;
                }

                s += childTransform.sizeDelta;
            }

            // A total of exactly zero leaves the size untouched, and the comparison skips
            // rewriting a size that has not changed.
            if (s != Vector2.zero && _rectTransform.sizeDelta != s)
            {
                _rectTransform.sizeDelta = s;
            }
        }
    }
}
