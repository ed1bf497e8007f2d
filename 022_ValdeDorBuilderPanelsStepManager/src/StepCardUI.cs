/*
 * Binds one step definition to a card with editable name and description fields, an index label,
 * an outline indicator and a list of child outcome cards. Init or ApplyStepContent copies the
 * definition in. Edits flow out only through static events, raised when a field ends editing with
 * a changed, normalized value, and focusing any field raises the selection event. Outcome cards
 * and their colors are kept by outcome id and rebuilt together, so other code can query them for
 * connector anchors and colors.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities.UI.Layout;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
  [RequireComponent( typeof(StepCardIndicatorUI) )]
  public class StepCardUI : MonoBehaviour
  {
    #region Fields

    const string STEP_INDEX_FORMAT = "Step {0}";
    const string INPUT_ANCHOR_NAME = "Input Anchor - PositionNotifier";
    const string OUTPUT_ANCHOR_NAME = "Output Anchor - PositionNotifier";

    [SerializeField] private TMP_Text _labelText;
    [SerializeField] private TMP_InputField _inputName;
    [SerializeField] private TMP_InputField _inputDescription;
    [SerializeField] private PositionNotifier _inputAnchor;
    [SerializeField] private PositionNotifier _outputAnchor;
    [Header("Outcome Cards"), SerializeField]
    private StepCardOutcomeUI _outcomeCardPrefab;
    [SerializeField] private VerticalLayoutGroup _outcomeCardsParent;
    private readonly Dictionary<Guid, StepCardOutcomeUI> _outcomeCardsById = new();
    private readonly Dictionary<Guid, Color> _outcomeColorsById = new();
    private Guid _boundStepId;
    /// <summary>
    /// Last normalized name taken from the model or committed by the user; end-edit compares
    /// against it so unchanged text raises no event.
    /// </summary>
    private string _boundDisplayName = string.Empty;
    private string _boundDescription = string.Empty;
    private StepCardIndicatorUI _stepCardIndicator;
    
    #endregion
    #region Public Properties

    public Guid StepId => _boundStepId;
    internal PositionNotifier InputAnchor => _inputAnchor;
    internal PositionNotifier OutputAnchor => _outputAnchor;

    #endregion

    #region Events

    public static event Action<Guid> OnStepCardSelected;
    public static event Action<Guid, string> OnStepCardDisplayNameCommitted;
    public static event Action<Guid, string> OnStepCardDescriptionCommitted;

    #endregion

    #region Lifecycle

    void Awake()
    {
      _stepCardIndicator = GetComponent<StepCardIndicatorUI>();
      ResolveAnchors();
      // Removes any outcome cards already under the parent in the prefab, so only cards built from
      // a step remain.
      ClearOutcomeCards();
      _inputName.onSelect.AddListener( OnAnyFieldSelected );
      _inputName.onEndEdit.AddListener( OnDisplayNameEndEdit );
      _inputDescription.onSelect.AddListener( OnAnyFieldSelected );
      _inputDescription.onEndEdit.AddListener( OnDescriptionEndEdit );
    }

    void OnDestroy()
    {
      _inputName.onSelect.RemoveListener( OnAnyFieldSelected );
      _inputName.onEndEdit.RemoveListener( OnDisplayNameEndEdit );
      _inputDescription.onSelect.RemoveListener( OnAnyFieldSelected );
      _inputDescription.onEndEdit.RemoveListener( OnDescriptionEndEdit );
    }

    #endregion

    #region Public Methods

    internal void Init( StepDefinition step, int index = 1 )
    {
      if ( step == null )
      {
        return;
      }

      _boundStepId = step.StepId;

      if ( _labelText != null )
      {
        // The index is zero-based on input: index 0 shows "Step 1", and the default of 1 shows
        // "Step 2".
        _labelText.text = string.Format( STEP_INDEX_FORMAT, index + 1 );
      }

      BindDisplayName( step.DisplayName );
      BindDescription( step.Description );
      RebuildOutcomeCards( step );

      // Init leaves the card unselected; ApplyOutlineState sets the selection and warning state.
      SetOutineActive( false );
    }

    #endregion

    #region UI Callbacks

    public void Select()
    {
      OnStepCardSelected?.Invoke( _boundStepId );
    }

    internal void SetOutineActive( bool enabled )
    {
      _stepCardIndicator.SetActive( enabled );
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Focusing the name or description field selects the whole step, so editing a field raises
    /// OnStepCardSelected for this step.
    /// </summary>
    void OnAnyFieldSelected( string _ )
    {
      Select();
    }

    void OnDisplayNameEndEdit( string value )
    {
      var normalizedValue = StepManagerHelpers.NormalizeSingleLine( value );
      // Comparing the normalized text ordinally against the bound value stops a focus loss without
      // edits from raising a commit event.
      if ( string.Equals( normalizedValue, _boundDisplayName, StringComparison.Ordinal ) )
      {
        return;
      }

      _boundDisplayName = normalizedValue;
      OnStepCardDisplayNameCommitted?.Invoke( _boundStepId, normalizedValue );
    }

    void OnDescriptionEndEdit( string value )
    {
      var normalizedValue = StepManagerHelpers.NormalizeMultiLine( value );
      if ( string.Equals( normalizedValue, _boundDescription, StringComparison.Ordinal ) )
      {
        return;
      }

      _boundDescription = normalizedValue;
      OnStepCardDescriptionCommitted?.Invoke( _boundStepId, normalizedValue );
    }

    void BindDisplayName( string value )
    {
      _boundDisplayName = StepManagerHelpers.NormalizeSingleLine( value );

      // While the user is typing in the field its text is left alone, but the bound value is still
      // updated, so the later end-edit compares against the model's newest value.
      if ( _inputName == null || _inputName.isFocused )
      {
        return;
      }

      // SetTextWithoutNotify keeps this programmatic change from firing the field's change
      // callbacks.
      _inputName.SetTextWithoutNotify( _boundDisplayName );
    }

    void BindDescription( string value )
    {
      _boundDescription = StepManagerHelpers.NormalizeMultiLine( value );

      if ( _inputDescription == null || _inputDescription.isFocused )
      {
        return;
      }

      _inputDescription.SetTextWithoutNotify( _boundDescription );
    }

    internal void ApplyStepContent( StepDefinition stepDefinition )
    {
      // Definitions for any other step are ignored, so a card is only updated from its own step's
      // data.
      if ( stepDefinition == null || stepDefinition.StepId != _boundStepId )
      {
        return;
      }

      BindDisplayName( stepDefinition.DisplayName );
      BindDescription( stepDefinition.Description );
      RebuildOutcomeCards( stepDefinition );
    }

    internal void ApplyOutlineState( bool isSelected, bool hasWarnings )
    {
      if ( _stepCardIndicator == null )
      {
        return;
      }

      // The indicator redraws after each call and uses the active color whenever selected, so
      // setting warning before selection does not change the final look.
      if ( hasWarnings )
      {
        _stepCardIndicator.SetWarningActive();
      }
      else
      {
        _stepCardIndicator.ClearWarning();
      }

      _stepCardIndicator.SetActive( isSelected );
    }

    internal void RefreshAnchors()
    {
      _inputAnchor?.CheckPosition();
      _outputAnchor?.CheckPosition();
      foreach ( var outcomeCard in _outcomeCardsById.Values )
      {
        outcomeCard?.RefreshAnchor();
      }
    }

    internal bool TryGetOutcomeOutputAnchor( Guid outcomeId, out PositionNotifier outputAnchor )
    {
      outputAnchor = null;
      // Fails when the outcome has no card, when the card has been destroyed (Unity's null check),
      // or when the card has no output anchor.
      if ( !_outcomeCardsById.TryGetValue( outcomeId, out var outcomeCard ) || outcomeCard == null )
      {
        return false;
      }

      outputAnchor = outcomeCard.OutputAnchor;
      return outputAnchor != null;
    }

    internal bool TryGetOutcomeColor( Guid outcomeId, out Color color )
    {
      return _outcomeColorsById.TryGetValue( outcomeId, out color );
    }

    void ResolveAnchors()
    {
      // The anchors are found by child name only when they are not assigned in the Inspector. The
      // `== null` test uses Unity's overloaded null check, so destroyed references are also resolved.
      if ( _inputAnchor == null )
      {
        _inputAnchor = transform.Find( INPUT_ANCHOR_NAME )?.GetComponent<PositionNotifier>();
      }

      if ( _outputAnchor == null )
      {
        _outputAnchor = transform.Find( OUTPUT_ANCHOR_NAME )?.GetComponent<PositionNotifier>();
      }
    }

    void RebuildOutcomeCards( StepDefinition stepDefinition )
    {
      ClearOutcomeCards();

      // Cards are always cleared first, so a missing parent, prefab or outcome list leaves the
      // card with no outcomes rather than stale ones.
      if ( _outcomeCardsParent == null || _outcomeCardPrefab == null || stepDefinition?.Outcomes == null )
      {
        return;
      }

      for ( int outcomeIndex = 0; outcomeIndex < stepDefinition.Outcomes.Count; outcomeIndex++ )
      {
        var outcomeDefinition = stepDefinition.Outcomes[ outcomeIndex ];
        if ( outcomeDefinition == null )
        {
          continue;
        }

        var outcomeCard = Instantiate( _outcomeCardPrefab, _outcomeCardsParent.transform );
        outcomeCard.Init( _boundStepId, outcomeDefinition.OutcomeId, outcomeDefinition.Label, outcomeDefinition.Color );
        // Duplicate outcome ids each get a card, but the later one replaces the earlier in both
        // dictionaries.
        _outcomeCardsById[ outcomeDefinition.OutcomeId ] = outcomeCard;
        _outcomeColorsById[ outcomeDefinition.OutcomeId ] = outcomeDefinition.Color;
      }
    }

    void ClearOutcomeCards()
    {
      _outcomeCardsById.Clear();
      _outcomeColorsById.Clear();
      if ( _outcomeCardsParent == null )
      {
        return;
      }

      // Walks backwards because detaching a child shifts the indices of the children after it.
      for ( int childIndex = _outcomeCardsParent.transform.childCount - 1; childIndex >= 0; childIndex-- )
      {
        var child = _outcomeCardsParent.transform.GetChild( childIndex );
        // Destroy only takes effect at the end of the frame, so the child is hidden and detached
        // first to drop it from the layout group and from childCount right away.
        child.gameObject.SetActive( false );
        child.SetParent( null, false );
        Destroy( child.gameObject );
      }
    }

    #endregion
  }

}
