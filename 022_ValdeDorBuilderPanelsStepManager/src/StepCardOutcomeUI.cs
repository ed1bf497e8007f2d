/*
 * Represents one outcome row under a step card. Init stores the step and outcome ids and sets the
 * label and background color. Select raises a static event with both ids, so listeners need no
 * reference to the card. The output anchor is exposed so connectors can be drawn from it, and
 * RefreshAnchor asks it to recheck its position.
 */
using System;
using ValdeDor.Common.Utilities.UI.Layout;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Panels.StepManager
{
  public class StepCardOutcomeUI : MonoBehaviour
  {
    #region Fields

    [SerializeField] private Image _imageCardBackground;
    [SerializeField] private TMP_Text _textLabel;
    [SerializeField] private PositionNotifier _outputAnchor;
    private Guid _boundStepId;
    private Guid _boundOutcomeId;
    
    #endregion
    #region Properties

    internal PositionNotifier OutputAnchor => _outputAnchor;

    #endregion

    #region Events

    public static event Action<Guid, Guid> OnOutcomeCardSelected;

    #endregion

    #region Public Methods

    public void Init( Guid stepId, Guid outcomeId, string labelText, Color color )
    {
      _boundStepId = stepId;
      _boundOutcomeId = outcomeId;

      if ( _textLabel != null )
      {
        // A null label is shown as empty text.
        _textLabel.text = labelText ?? string.Empty;
      }

      SetCardColor( color );
    }

    #endregion

    #region UI Callbacks

    public void Select()
    {
      OnOutcomeCardSelected?.Invoke( _boundStepId, _boundOutcomeId );
    }

    internal void RefreshAnchor()
    {
      OutputAnchor?.CheckPosition();
    }

    #endregion

    #region Private Methods

    void SetCardColor( Color color )
    {
      _imageCardBackground.color = color;
    }

    #endregion
  }
}
