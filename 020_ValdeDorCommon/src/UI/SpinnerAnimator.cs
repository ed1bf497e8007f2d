/*
 * Animates a loading spinner each frame by moving an Image's fillAmount back and forth between a
 * minimum and a maximum while rotating its RectTransform at a fixed speed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.UI
{
    public class SpinnerAnimator : MonoBehaviour
    {
        [SerializeField]
        float _fillAmountMin = 0.28f;
        
        [SerializeField]
        float _fillAmountMax = 0.90f;
        
        [SerializeField]
        float _speedFill = 0.2f;
        
        [SerializeField]
        float _rotateSpeed = 200.0f;
        
        [SerializeField]
        bool _rotateClockwise = true;
        
        [SerializeField]
        Image _imageSpinner;
        
        RectTransform _rect;

        void Awake()
        {
            if (_imageSpinner == null)
                _imageSpinner = GetComponent<Image>();
            _rect = _imageSpinner.GetComponent<RectTransform>();
        }
        
        void Update()
        {
            AnimateFill();
            RotateSpinner();
        }
        
        void AnimateFill()
        {
            // PingPong runs over a span of max minus min, shifted up by min. With the defaults,
            // the span is 0.62 at speed 0.2, so the fill climbs from 0.28 to 0.90 over 3.1 s and
            // returns, a 6.2 s cycle.
            _imageSpinner.fillAmount = Mathf.PingPong(Time.time * _speedFill, _fillAmountMax - _fillAmountMin) + _fillAmountMin;
        }

        void RotateSpinner()
        {
            // In Unity a positive z rotation turns counter-clockwise on screen, so clockwise uses
            // -1.
            var direction = _rotateClockwise ? -1 : 1;
            // Scaling by deltaTime makes the speed degrees per second regardless of frame rate; at
            // 200, one full turn takes 1.8 s.
            _rect.Rotate(0.0f, 0.0f, _rotateSpeed * direction * Time.deltaTime);
        }
    }
}
