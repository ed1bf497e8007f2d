/*
 * Builds the windowing UI pieces: tab groups, tab-and-panel pairs, drop zones and modal message
 * windows. It instantiates prefabs loaded from Resources or creates bare GameObjects, then looks
 * up children and wires listeners. Each prefab is loaded on first use and cached in a static field
 * for later calls. In CreateTabPanelInstanceWithTab, CreateTabPanel first places a panel found by
 * name and sized to anchor bounds, and then CreateTab adds its toggle. From then on, the toggle's
 * value shows or hides the panel and restyles the tab.
 */
using System;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Colors = ValdeDor.Common.Utilities.Constants.Colors;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
	public static class UnityObjectFactory
	{
		/// <summary>
		/// Returned for Expanded panels whose prefab contains a ScrollRect, so callers can reach
		/// the scrolled content that carries the PanelMetadata.
		/// </summary>
		public class ScrollRectInstanceData : BaseInstanceData
		{
			public GameObject Viewport;
			public GameObject Content;
			
			public ScrollRectInstanceData(GameObject self) : base(self)
			{
				
			}
		}
		
		private const float TabPreferredWidth = 125f;
		private static Shader textShader;
		private static GameObject _tabInstancePrefab;
		private static GameObject _tabPrefab;
		private static GameObject _modalWindowPrefab;

		public static TabGroupInstance CreateTabGroupInstance(string name, Generic.Bounds bounds, Transform parent)
		{
			if (_tabInstancePrefab == null)
			{
				_tabInstancePrefab = Resources.Load<GameObject>("Framework/Windowing/Tab Group Instance");
			}
			
			var tabInstance = Object.Instantiate(_tabInstancePrefab);
			tabInstance.name = name;
			// With no parent, the instance stays at the scene root and the bounds are not applied.
			if (parent != null)
			{
				tabInstance.transform.SetParent(parent);
				tabInstance.ResizeObjectToAnchors(bounds.min, bounds.max);
			}

			// The prefab must have children named exactly "Tab Holder" and "Panel Holder";
			// otherwise Find returns null and reading gameObject throws.
			return new TabGroupInstance(tabInstance)
			{
				TabHolder = tabInstance.transform.Find("Tab Holder").gameObject,
				PanelHolder = tabInstance.transform.Find("Panel Holder").gameObject
			};
		}

		public static TabPanelInstance CreateTabPanelInstanceWithTab(string tabName, Transform tabHolder, Transform panelHolder,
			PanelLayoutType layoutType, Generic.Bounds bounds)
		{
			var panelInstanceData = CreateTabPanel(tabName, panelHolder, layoutType, bounds);

			// Fixed panels get no tab, so the result holds a null tab object and no toggle
			// controls the panel's visibility.
			if (layoutType == PanelLayoutType.Fixed)
			{
				return new TabPanelInstance(null, panelInstanceData.Self);
			}

			var tabInstanceData = CreateTab(tabName, tabHolder, layoutType);

			// For scroll panels the metadata sits on the scrolled content, not on the panel root.
			var panelMetadata =  panelInstanceData is ScrollRectInstanceData data ? data.Content.GetComponent<PanelMetadata>() : panelInstanceData.Self.GetComponent<PanelMetadata>();
            
			// Set tab text accordingly
			tabInstanceData.TabText.text = panelMetadata == null ? tabName : panelMetadata.DisplayName;
            
			// Toggle tab and panel visibility based on isOn state of tab
			tabInstanceData.Self.GetComponent<Toggle>().onValueChanged.AddListener(
				delegate(bool isOn)
				{
					// Turning a tab off hides its panel. When the tab is in a ToggleGroup, turning
					// another tab on turns this one off and so hides this panel.
					panelInstanceData.Self.SetActive(isOn);
				});
			
			var result = new TabPanelInstance(tabInstanceData.Self, panelInstanceData.Self);
		
			if (panelMetadata != null)
			{
				// Links the metadata back to the tab-and-panel pair it belongs to.
				panelMetadata.InstanceData = result;
			}
			else
			{
				Debug.LogWarning($"Panel {tabName} has no PanelMetadata component. This may cause issues.");
			}
			
			return result;
		}

		private static TabInstanceData CreateTab(string tabName, Transform tabHolder, PanelLayoutType layoutType)
		{
			if (_tabPrefab == null)
			{
				_tabPrefab = Resources.Load<GameObject>("Framework/Windowing/Tab");
			}
			var t = Object.Instantiate(_tabPrefab);
			t.name = $"{tabName} Tab";
			t.transform.ReparentTransformAndResetPosition(tabHolder);
			var toggle = t.GetComponent<Toggle>();
			var toggleGroup = tabHolder?.GetComponent<ToggleGroup>();
			// Without a ToggleGroup on the holder, the toggle keeps whatever group the prefab
			// already set.
			if (toggleGroup != null)
			{
				switch (layoutType)
				{
					// Fixed tabs stay independent, while the other layouts share the holder's
					// group. CreateTabPanelInstanceWithTab never reaches the Fixed case, because
					// it returns before creating a tab.
					case PanelLayoutType.Fixed:
						toggle.group = null;
						break;
					case PanelLayoutType.Contained:
					case PanelLayoutType.Expanded:
					case PanelLayoutType.Overlay:
						toggle.group = toggleGroup;
						break;
					default:
						// Any value outside the listed members, such as an integer cast to the
						// enum, throws.
						throw new ArgumentOutOfRangeException();
				}
			}


			var tabImage = t.GetComponent<Image>();
			var tTransform = t.transform.Find("Tab Label");
			var tabText = tTransform.GetComponent<TextMeshProUGUI>();
			tabText.text = tabName;
			// Restyles the tab on each change of state; until the first change, the tab shows the
			// prefab's own colours and font.
			toggle.onValueChanged.AddListener(delegate(bool isOn)
			{
				tabText.color = isOn ? Colors.TabFontLight : Colors.TabFontDark;
				tabText.fontStyle = isOn ? FontStyles.Bold : FontStyles.Normal;
				tabImage.color = isOn ? Colors.BackgroundLight : Colors.BackgroundDark;
			});

			return new TabInstanceData(t, tabText);
		}
		
		public static BaseInstanceData CreateTabPanel(string tabName, Transform panelHolder, PanelLayoutType type, Generic.Bounds bounds)
		{
			// create prefab instance, then give bounds
			var getViewport = new Func<string, Transform, GameObject>(PanelInstanceRetriever.GetPanelPrefabWithName);
			switch (type)
			{
				case PanelLayoutType.Fixed:
				case PanelLayoutType.Contained:
				case PanelLayoutType.Overlay:
				case PanelLayoutType.Expanded:
					// Create viewport
					var viewport = getViewport?.Invoke(tabName, panelHolder.transform);
					// Equal min and max would give a zero-sized rect, so the panel fills its
					// holder instead. For example, min and max of (0.3, 0.3) become (0, 0) and (1,
					// 1).
					if ((UnityEngine.Vector2)bounds.min == (UnityEngine.Vector2)bounds.max)
					{
						bounds = new Generic.Bounds(Generic.Vector2.zero, Generic.Vector2.one);
					}
					viewport.ResizeObjectToAnchors(bounds.min, bounds.max);

					// Expanded panels scroll their content, which carries the PanelMetadata.
					if (type == PanelLayoutType.Expanded && viewport.GetComponentInChildren<ScrollRect>(true) is ScrollRect scrollRect && scrollRect.content != null)
					{
						// When the ScrollRect has no viewport assigned, its own object serves as
						// the viewport.
						return new ScrollRectInstanceData(viewport)
						{
							Viewport = scrollRect.viewport != null ? scrollRect.viewport.gameObject : scrollRect.gameObject,
							Content = scrollRect.content.gameObject
						};
					}

					return new BaseInstanceData(viewport);
				// Unsupported types log an error and return instance data whose object is null,
				// without throwing.
				default:
					Debug.LogError($"Panel Type {type} is not supported.");
					return new ScrollRectInstanceData(null);
			}
		}
		
		public static GameObject CreateDropZone(Transform parent, Action<GameObject> customSetup)
		{
			// The transparent, disabled Image draws nothing and catches no raycasts until
			// customSetup or later code enables it.
			var dropZone = new GameObject("Drop Zone", new[] {typeof(RectTransform), typeof(Image)});
			dropZone.transform.SetParent(parent);
			dropZone.FillParentWithRect();
			var graphicRaycast = dropZone.GetComponent<Image>();
			graphicRaycast.color = Color.clear;
			graphicRaycast.enabled = false;
			// customSetup must not be null. It runs after parenting and sizing, so it sees the
			// zone's final layout.
			customSetup(dropZone);

			return dropZone;
		}

		public static ModalWindowInstance CreateModalWindowInstance(string title, string message, Transform parent,
			string confirmText = "OK", Action confirmAdditionalAction = null)
		{
			// Create the modal window instance
			if (_modalWindowPrefab == null)
			{
				_modalWindowPrefab = Resources.Load<GameObject>("Framework/Windowing/Modal Window");
			}
			var modalWindowInstanceGo = Object.Instantiate(_modalWindowPrefab);
			// Parented without keeping the prefab's world position.
			modalWindowInstanceGo.transform.ReparentTransformAndResetPosition(parent);
			
			// Modify title and message
			var messageWindowGo = modalWindowInstanceGo.transform.Find("MessageWindow").gameObject;
			var titleTextGo = messageWindowGo.transform.Find("Title").gameObject;
			var titleText = titleTextGo.GetComponent<TextMeshProUGUI>();
			titleText.text = title;
			var messageTextGo = messageWindowGo.transform.Find("Message").gameObject;
			var messageText = messageTextGo.GetComponent<TextMeshProUGUI>();
			messageText.text = message;
			
			// Modify action button - closing modal is hardcoded for the sake of simplicity
			var confirmButtonGo = messageWindowGo.transform.Find("Confirm Button").gameObject;
			var confirmButtonText = confirmButtonGo.transform.Find("Confirm Text").gameObject.GetComponent<TextMeshProUGUI>();
			confirmButtonText.text = confirmText;
			var confirmButton = confirmButtonGo.GetComponent<Button>();
			if (confirmAdditionalAction is not null)
			{
				// The extra action is appended to the button's click listeners only when one is
				// supplied.
				confirmButton.onClick.AddListener(confirmAdditionalAction.Invoke);
			}
			
			// The text and button components are returned too, so callers can change them after
			// creation.
			return new ModalWindowInstance(modalWindowInstanceGo, titleText, messageText, confirmButton, confirmButtonText);
		}
	}
}
