// The traits inspector, book notes and help panels, as their prefabs hold them.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Video;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.UI;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.ParamControls;
using ValdeDor.Start.Scenes;
using Text = ValdeDor.Common.Utilities.UI.UGUIWrappers.Text;

namespace ValdeDor.Start.Prefabs.Panels
{
    public static class InspectorPanels
    {
        /// <summary>
        /// The inspector: a search field, the selected spark's row (its name and a spark picker),
        /// and the content the trait controls go into, headed per section.
        /// </summary>
        public static GameObject TraitsInspector()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.TraitsInspector, "Inspector");
            GameObject selected = Ui.Panel(root.transform, "SelectedSparkControl");
            TMP_Text label = Ui.Label(selected.transform, "SelectedSparkLabel");
            GameObject picker = Ui.Panel(selected.transform, "SelectSpark");
            picker.AddComponent<AutoCompleteComboBox>();
            PanelUi.Wire(picker.AddComponent<SelectSparkAutoComplete>(), ("_comboBox", picker.GetComponent<AutoCompleteComboBox>()));
            ScrollRect scroll = PanelUi.Scroll(root.transform, "Traits");
            scroll.content.gameObject.AddComponent<VerticalLayoutGroup>();
            root.AddComponent<SparkInstanceNameInspectorLimit>();
            PanelUi.Wire(root.AddComponent<TraitsInspector>(),
                ("selectedSparkControl", selected), ("selectedSparkLabel", label),
                ("contentContainer", scroll.content), ("sectionHeaderPrefab", SectionHeader()));
            return root;
        }

        static Text SectionHeader()
        {
            GameObject header = PanelUi.Prefab("Section Header", typeof(TextMeshProUGUI));
            return header.AddComponent<Text>();
        }

        /// <summary>The notes: a dropdown of the book's notes, the note's text, new/remove, and the add-note row (name, create, cancel).</summary>
        public static GameObject BookNotes()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.BookNotes, "Book Notes");
            GameObject add = Ui.Panel(root.transform, "PanelAddNote");
            PanelUi.Wire(root.AddComponent<BookNotesManager>(),
                ("_panelAddNote", add),
                ("_inputTextName", Ui.Input(add.transform, "InputTextName")),
                ("_buttonCreateNote", Ui.Button(add.transform, "ButtonCreateNote", "Create")),
                ("_buttonAddCancel", Ui.Button(add.transform, "ButtonAddCancel", "Cancel")),
                ("_buttonAdd", Ui.Button(root.transform, "ButtonAdd", "New Note")),
                ("_buttonRemove", Ui.Button(root.transform, "ButtonRemove", "Remove")));
            return root;
        }

        /// <summary>Help: one card template (title, image, video, text) cloned per entry of the help data.</summary>
        public static GameObject Help()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.Help, "Help");
            ScrollRect scroll = PanelUi.Scroll(root.transform, "Help Cards");
            scroll.content.gameObject.AddComponent<VerticalLayoutGroup>();
            GameObject card = Ui.Panel(scroll.content, "Help Card");
            card.AddComponent<VerticalLayoutGroup>();
            card.AddComponent<RawImage>();
            var video = card.AddComponent<VideoPlayer>();
            PanelUi.Wire(card.AddComponent<HelpPanelContainer>(), ("_video", video), ("_image", card.GetComponent<RawImage>()));
            PanelUi.Wire(root.AddComponent<HelpPanel>(),
                ("_container", card), ("_containerParent", scroll.content), ("_videoPlayerGroup", root.AddComponent<VideoPlayerGroup>()));
            return root;
        }
    }
}
