/*
 * Drives a card's outline image and warning icon from two flags, selected and warning, which every
 * public setter updates before calling RefreshVisualState to redraw both. The outline shows while
 * either flag is set, in the active color when selected and the warning color otherwise, and the
 * icon follows only the warning flag.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Panels.StepManager
{
  public class StepCardIndicatorUI : MonoBehaviour
  {
    [SerializeField] private Image _imageIndicator;
    [SerializeField] private Image _iconIndicator;
    [SerializeField] private Color _colorActive;
    [SerializeField] private Color _colorWarning;
    private bool _isActive;
    private bool _isWarning;
    
    #region Lifecycle

    void Awake()
    {
      _isActive = false;
      _isWarning = false;
      RefreshVisualState();
    }

    #endregion

    #region Public Methods

    public void SetActive( bool active )
    {
      _isActive = active;
      RefreshVisualState();
    }

    public void SetWarningActive()
    {
      _isWarning = true;
      RefreshVisualState();
    }

    public void SetWarningIconActive( bool active )
    {
      if ( _iconIndicator == null )
      {
        return;
      }

      _iconIndicator.gameObject.SetActive( active );
    }

    void SetColor( Color color )
    {
      if ( _imageIndicator == null )
      {
        return;
      }

      _imageIndicator.color = color;
    }

    public void ClearWarning()
    {
      _isWarning = false;
      RefreshVisualState();
    }

    #endregion

    #region Private Methods

    void RefreshVisualState()
    {
      if ( _imageIndicator == null )
      {
        return;
      }

      // Example: selected and warning both true give a visible outline in _colorActive with the
      // warning icon still shown; both false hide the outline and the icon.
      bool isBorderActive = _isActive || _isWarning;
      _imageIndicator.gameObject.SetActive( isBorderActive );

      if ( isBorderActive )
      {
        Color borderColor = _isActive ? _colorActive : _colorWarning;
        SetColor( borderColor );
      }

      SetWarningIconActive( _isWarning );
    }

    #endregion
  }
}
