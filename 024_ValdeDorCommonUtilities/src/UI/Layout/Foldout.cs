using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Layout
{
  /// <summary>
  /// A collapsible section. A click toggles the content object and swaps the icon's sprite and
  /// tint, and the foldout then shrinkwraps around whatever is visible.
  /// </summary>
  public class Foldout : Shrinkwrap
  {
    [SerializeField] private bool isExpanded;
    [SerializeField]
    [Tooltip("The sprite to show when the foldout is expanded.")]
    private Sprite expandedSprite;
    [SerializeField, Tooltip("The sprite to show when the foldout is contracted.")]
    private Sprite contractedSprite;
    [SerializeField]
    [Tooltip("The image component to assign a sprite to when the foldout's state changes.")]
    private Image icon;
    [SerializeField, Tooltip("The object which will be activated when the foldout is expanded and deactivated when the foldout is contracted.")]
    private LineUp contentLayout;
    [SerializeField]
    [Tooltip("The RectTransform that triggers foldout behavior when clicked.")]
    private Clickable clickable;

    [SerializeField]
    private Color expandedColor = Color.white;
    [SerializeField]
    private Color contractedColor = Color.white;

    /// <summary>
    /// Toggles whether this foldout is expanded. Once toggled the content will show, and the icon will change.
    /// </summary>
    public bool IsExpanded
    {
      get => isExpanded;
      set
      {
        // Every assignment redoes the layout, even when the value does not change.
        isExpanded = value;
        PerformLayout();
      }
    }

    protected override void Awake()
    {
      base.Awake();

      Check.Dependency(this, icon, nameof(icon));
      Check.Dependency(this, contentLayout, nameof(contentLayout));
      Check.Dependency(this, clickable, nameof(clickable));

      // icon, contentLayout and clickable are used without null checks from here on, so all three
      // must be assigned. These subscriptions are removed in OnDestroy.
      clickable.Clicked += ToggleIsExpanded;
      // Whenever the content lines itself up, the foldout wraps around the result.
      contentLayout.LayoutPerformed += PerformBaseLayout;
    }

    // The content layout is one of the layout keepers/moderators of the actual rect transforms of
    // each child of the parent rect transform of the foldout. As a result, when the content layout
    // performs layout it overrides the layout of the foldout from the base class, so we must
    // explicityely perform layout on the Foldout script from the base calss. Confused yet?
    private void PerformBaseLayout(object sender, System.EventArgs e)
    {
      base.PerformLayout();
    }

    protected override void Start()
    {
      base.Start();
      // Applies the serialized starting state before the first click.
      UpdateIcon();
      UpdateContentActiveState();
      base.PerformLayout();
    }

		protected override void OnDestroy()
		{
			if (clickable)
			{
				clickable.Clicked -= ToggleIsExpanded;
			}

			if (contentLayout)
			{
				contentLayout.LayoutPerformed -= PerformBaseLayout;
			}

			base.OnDestroy();
		}

    public void ToggleIsExpanded(object sender, System.EventArgs e)
    {
      IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// When expanded, the content lays itself out, and its LayoutPerformed event then runs the base
    /// shrinkwrap. When collapsed, the content is inactive, so the shrinkwrap runs directly.
    /// </summary>
    public override void PerformLayout()
    {
      UpdateIcon();
      UpdateContentActiveState();
      if (isExpanded)
      {
        contentLayout.PerformLayout();
      }
      else
      {
        base.PerformLayout();
      }
    }

    public void UpdateIcon()
    {
      icon.sprite = isExpanded ? expandedSprite : contractedSprite;
      icon.color = isExpanded ? expandedColor : contractedColor;
    }

    public void UpdateContentActiveState()
    {
      if (contentLayout)
      {
        contentLayout.gameObject.SetActive(isExpanded);
      }
    }
  }
}
