// The step manager panel, as its prefab holds it: the add/remove toolbar, the hierarchy (step list
// and warnings), the graph of step cards, the inspector of the selected step's outcomes, and the
// step item, warning, card, outcome card and outcome config prefabs. The noodle prefab is loaded
// from Resources by the graph view itself.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start.Prefabs.Panels
{
    /// <summary>
    /// Builds the panel as one root with three columns. Each view receives its prefabs, scroll
    /// views and content parents by field name through PanelUi.Wire.
    /// </summary>
    public static class StepManagerPanel
    {
        public static GameObject Build()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.StepManager, "Step Manager");
            // The horizontal layout places hierarchy, graph and inspector left to right, in the
            // order they are created below.
            root.AddComponent<HorizontalLayoutGroup>();
            var ui = root.AddComponent<StepManagerUI>();
            root.AddComponent<StepPlanSerializer>();

            GameObject hierarchy = Ui.Panel(root.transform, "Hierarchy");
            GameObject bar = Ui.Panel(hierarchy.transform, "Toolbar");
            bar.AddComponent<HorizontalLayoutGroup>();
            ScrollRect steps = PanelUi.Scroll(hierarchy.transform, "Steps");
            steps.content.gameObject.AddComponent<VerticalLayoutGroup>();
            ScrollRect warnings = PanelUi.Scroll(hierarchy.transform, "Warnings");
            warnings.content.gameObject.AddComponent<VerticalLayoutGroup>();
            // The placeholder label is parented to the warnings viewport, not its content. It
            // therefore never mixes with the warning items added under the content.
            var hierarchyView = PanelUi.Wire(hierarchy.AddComponent<StepHierarchyView>(),
                ("_stepListItemPrefab", StepItem()), ("_stepsScrollView", steps), ("_stepItemsContent", steps.content),
                ("_warningsPlaceholderText", Ui.Label(warnings.viewport, "Placeholder", "No warnings")),
                ("_warningItemPrefab", Warning()), ("_warningsContent", warnings.content));

            GameObject graph = Ui.Panel(root.transform, "Graph");
            // The step card scroll view is made with StepGraphScrollRect as its scroll component
            // type.
            ScrollRect cards = PanelUi.Scroll(graph.transform, "Step Cards", typeof(StepGraphScrollRect));
            cards.content.gameObject.AddComponent<HorizontalLayoutGroup>();
            // _noodlesContainer is wired as null.
            var graphView = PanelUi.Wire(cards.gameObject.AddComponent<StepGraphView>(),
                ("_stepListCardPrefab", Card()), ("_stepsScrollView", cards), ("_stepCardsContent", cards.content), ("_noodlesContainer", null));
            // Drag-pan input is added on the same object as StepGraphView and the scroll rect it
            // pans.
            cards.gameObject.AddComponent<StepGraphDragPanInput>();

            GameObject inspector = Ui.Panel(root.transform, "Inspector");
            GameObject config = Ui.Panel(inspector.transform, "Step Config");
            ScrollRect outcomes = PanelUi.Scroll(config.transform, "Outcomes");
            outcomes.content.gameObject.AddComponent<VerticalLayoutGroup>();
            // _layoutConfigPanel is the LayoutElement added to the config panel here. The Next
            // Step dropdown sits inside its own "Next Step Field" panel.
            var inspectorView = PanelUi.Wire(inspector.AddComponent<StepInspectorView>(),
                ("_layoutConfigPanel", config.AddComponent<LayoutElement>()),
                ("_dropdownCompletionMode", Ui.Dropdown(config.transform, "Completion Mode")),
                ("_dropdownNextStep", Ui.Dropdown(Ui.Panel(config.transform, "Next Step Field").transform, "Next Step")),
                ("_stepListConfigPrefab", OutcomeConfig()), ("_stepsScrollView", outcomes), ("_stepConfigContent", outcomes.content));

            // The UI is wired last, because it refers to the three views built above and to the
            // toolbar buttons created here.
            PanelUi.Wire(ui,
                ("_stepHierarchyView", hierarchyView), ("_stepGraphView", graphView), ("_stepInspectorView", inspectorView),
                ("_buttonStepAdd", Ui.Button(bar.transform, "Add Step", "+ Step")),
                ("_buttonStepRemove", Ui.Button(bar.transform, "Remove Step", "- Step")));
            // The StepManager came with the UI (RequireComponent); a second one would hold a plan of its own.
            root.AddComponent<StepPlanChapterBinding>();
            return root;
        }

        static StepItemUI StepItem()
        {
            GameObject item = PanelUi.Prefab("Step Item", typeof(Button));
            var ui = PanelUi.Wire(item.AddComponent<StepItemUI>(), ("_outlineImage", Ui.Panel(item.transform, "Outline").AddComponent<Image>()));
            // The listener is stored in onClick's persistent calls, so it belongs to the prefab's
            // serialized state. UnityEventTools is an editor API, so this code only compiles in
            // the editor.
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(item.GetComponent<Button>().onClick, ui.Select);
            return ui;
        }

        static StepWarningItemUI Warning()
        {
            GameObject item = PanelUi.Prefab("Warning", typeof(Image), typeof(TooltipTrigger));
            return PanelUi.Wire(item.AddComponent<StepWarningItemUI>(), ("_tooltipTrigger", item.GetComponent<TooltipTrigger>()));
        }

        /// <summary>A step's card: label, name and description fields, its anchors, and its outcome cards.</summary>
        static StepCardUI Card()
        {
            // The indicator images live on their own component, beside StepCardUI on the card
            // root.
            GameObject card = PanelUi.Prefab("Step Card", typeof(Image), typeof(VerticalLayoutGroup));
            PanelUi.Wire(card.AddComponent<StepCardIndicatorUI>(), ("_imageIndicator", Ui.Panel(card.transform, "Indicator").AddComponent<Image>()),
                ("_iconIndicator", Ui.Panel(card.transform, "Indicator Icon").AddComponent<Image>()));
            GameObject outcomes = Ui.Panel(card.transform, "Outcomes");
            // The outcome card parent is the VerticalLayoutGroup on the Outcomes panel, so cards
            // stack vertically inside the step card.
            return PanelUi.Wire(card.AddComponent<StepCardUI>(),
                ("_inputAnchor", Ui.Panel(card.transform, "Input Anchor - PositionNotifier").AddComponent<PositionNotifier>()),
                ("_outputAnchor", Ui.Panel(card.transform, "Output Anchor - PositionNotifier").AddComponent<PositionNotifier>()),
                ("_outcomeCardPrefab", OutcomeCard()), ("_outcomeCardsParent", outcomes.AddComponent<VerticalLayoutGroup>()));
        }

        static StepCardOutcomeUI OutcomeCard()
        {
            GameObject card = PanelUi.Prefab("Outcome Card", typeof(Image), typeof(Button));
            var ui = PanelUi.Wire(card.AddComponent<StepCardOutcomeUI>(), ("_imageCardBackground", card.GetComponent<Image>()));
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(card.GetComponent<Button>().onClick, ui.Select);
            return ui;
        }

        /// <summary>
        /// An outcome's config: name, condition, evaluation, object and next step, duplicate and remove. The
        /// row hides the evaluation, its value and the next step by their container, so each sits in its own.
        /// </summary>
        static StepConfigUI OutcomeConfig()
        {
            GameObject config = PanelUi.Prefab("Outcome Config", typeof(Image), typeof(VerticalLayoutGroup));
            // Wire gets no pairs here. The loop below reads these three fields back, so it relies
            // on Wire having filled them.
            var ui = PanelUi.Wire(config.AddComponent<StepConfigUI>());
            foreach (string field in new[] { "_dropdownEvaluation", "_dropdownEvaluationValueBool", "_dropdownNextStepName" })
            {
                // The lookup uses Instance | NonPublic, so each named field must be a private or
                // protected instance field of StepConfigUI holding a Component.
                Transform control = ((Component)typeof(StepConfigUI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui)).transform;
                Transform container = Ui.Panel(config.transform, control.name + " Field").transform;
                // The new container is appended last, then moved to the control's index. For
                // example, if the control sits at index 3, the container takes index 3 and the
                // control shifts to 4. Reparenting the control then leaves the container in its
                // old slot.
                container.SetSiblingIndex(control.GetSiblingIndex());
                // Passing false keeps the control's local position, size and anchors, so they now
                // apply relative to the container.
                control.SetParent(container, false);
            }

            return ui;
        }
    }
}
