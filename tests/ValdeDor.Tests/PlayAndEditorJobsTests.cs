/*
 * Drives the Builder scene end to end with text commands sent through Device.Execute, checking
 * play mode, chapter changes, the map editor and the map explorer against the live spark model.
 * Each test starts from LoadBuilderWithNewBook and wires sparks together in code, registering a
 * cause or modifier output to an effect on another spark. It then clicks UI paths and advances
 * frames before asserting. The helpers at the top look sparks up by instance Guid in
 * AssetCache.Instance.LoadedSparks, so they read whatever object holds that Guid now, including
 * one rebuilt by a stop or a reload. Play-mode tests end by pressing Play again and checking the
 * sign is back to its text from before play.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.Modalities.Content.MapEditor;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Player;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// Play mode, the map editor and the map explorer from the start: the Builder (scene 3) with a
    /// new book, driven through the device. Sparks are spark packages built into the local library.
    /// </summary>
    public class PlayAndEditorJobsTests
    {
        /// <summary>
        /// Looks the spark up on every call instead of keeping a reference, because a reload can
        /// rebuild a spark as a new object under the same Guid. Single throws if the Guid is absent
        /// or appears twice.
        /// </summary>
        static T Find<T>(Guid instance) where T : Spark =>
            (T)AssetCache.Instance.LoadedSparks.Single(spark => spark.GuidInstance == instance);

        /// <summary>
        /// Picks, among the traits a TextViewer declares, the one labelled "Text". A new sign holds
        /// the value "Text" before any effect runs, and the tests compare against that.
        /// </summary>
        static ValdeDor.Common.Architecture.Entities.ITrait TextTrait(Guid sign) =>
            Find<TextViewer>(sign).GetTraitsBySparkType(typeof(TextViewer)).Single(trait => trait.Label == "Text");

        /// <summary>
        /// Unboxes the trait's value as a string. Because the trait is looked up again on each
        /// call, the value always comes from the current spark instance.
        /// </summary>
        static string TextOf(Guid sign) => (string)TextTrait(sign).ValueObject;

        /// <summary>
        /// The shared StateData singleton. The tests read its PlayModeActive flag after starting
        /// and stopping play.
        /// </summary>
        static StateData State => Singleton<StateData>.Instance;

        /// <summary>
        /// A sign (a text symbol) and the chapter's Modifiers spark holding Chapter Started, wired
        /// to the sign's Change Text.
        /// </summary>
        static Guid SignChangedOnChapterStart(string newText)
        {
            var sign = AddSpark<TextViewer>("Sign");
            // The Modifiers spark is added with ModifierStarted passed as an argument before an
            // instance of that modifier is created from it. The chapter-change test passes every
            // modifier type it later instantiates in the same way.
            var modifiers = AddSpark<Modifiers>("Modifiers", typeof(ModifierStarted));
            var started = Modifier.CreateInstance(typeof(ModifierStarted), modifiers);
            // Creating the modifier does not put it on the spark. It has to be added to
            // EffectInstances, like every other instance the tests create.
            modifiers.EffectInstances.Add(started);
            var change = Effect.CreateInstance(typeof(EffectChangeText), sign);
            // Param 0 of Change Text is the text it writes into the sign.
            change.GetParams()[0].SetValue(newText);
            sign.EffectInstances.Add(change);
            // Chapter Started's output 0 runs Change Text. The sign keeps its default text until
            // play mode fires the cause.
            started.Register(change, 0);
            return sign.GuidInstance;
        }

        [Fact]
        public void PlayRunsChapterStartedBehavioursStopBringsTheChapterBackAndRestartPlaysAgain()
        {
            LoadBuilderWithNewBook();
            Guid sign = SignChangedOnChapterStart("Playing");
            // Before play the effect has not run, so the sign still shows its default text.
            Assert.Equal("Text", TextOf(sign));

            Play();
            Assert.True(State.PlayModeActive);
            Assert.Equal("Playing", TextOf(sign));
            // While playing, the screen dump lists the ribbon's Restart button.
            Assert.Contains("Play Mode/Restart [button]", Device.Execute("screen"));

            // A second press of Play stops play mode. The sign is then back to the text it had
            // before play.
            PressPlay();
            WaitIdle(false);
            Assert.False(State.PlayModeActive);
            Assert.Equal("Text", TextOf(sign));

            PressPlay();
            WaitIdle(true);
            Assert.Equal("Playing", TextOf(sign));
            // This edit, made during play, does not survive Restart. Restart runs Chapter Started
            // again, so the sign reads "Playing" rather than "Changed".
            TextTrait(sign).ValueObject = "Changed";
            Assert.Equal("", Device.Execute("click " + Ribbon + "Play Mode/Restart"));
            // Two frames let the Restart click take effect before waiting for idle.
            Player.Frames(2);
            WaitIdle(true);
            Assert.Equal("Playing", TextOf(sign));
            PressPlay();
            WaitIdle(false);
            Assert.Equal("Text", TextOf(sign));
        }

        [Fact]
        public void WhilePlayingATimerChangesTheTextThenChangeChapterOpensTheNextChapter()
        {
            LoadBuilderWithNewBook();
            Assert.Equal("", Device.Execute("click Chapter Graph Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click Chapter Graph(Clone)/Toolbar/Create Chapter"));
            // Advances frames until the book holds two chapters, because the new chapter is not
            // there straight after the click.
            FramesUntil(() => Loaded.Chapters.Count == 2);
            // The selected chapter is still the original one, and the newly created chapter is the
            // other of the two.
            Chapter first = AssetCache.Instance.SelectedChapter, second = Loaded.Chapters.Single(chapter => chapter != first);

            // Chapter Started -> Delay 1 s -> the sign's Change Text -> Change Chapter to the second chapter.
            var sign = AddSpark<TextViewer>("Sign");
            var modifiers = AddSpark<Modifiers>("Modifiers", typeof(ModifierStarted), typeof(ModifierDelay), typeof(ModifierChangeChapter));
            var started = Modifier.CreateInstance(typeof(ModifierStarted), modifiers);
            var delay = Modifier.CreateInstance(typeof(ModifierDelay), modifiers);
            // Delay's first param is the wait in seconds. The elapsed-time check after Play relies
            // on this value of 1.
            delay.GetParams()[0].SetValue(1f);
            var changeChapter = Modifier.CreateInstance(typeof(ModifierChangeChapter), modifiers);
            // Change Chapter's target is given as a ChapterPtr converted from the new chapter.
            changeChapter.GetParams()[0].SetValue((ChapterPtr)second);
            modifiers.EffectInstances.Add(started);
            modifiers.EffectInstances.Add(delay);
            modifiers.EffectInstances.Add(changeChapter);
            var change = Effect.CreateInstance(typeof(EffectChangeText), sign);
            change.GetParams()[0].SetValue("Later");
            sign.EffectInstances.Add(change);
            started.Register(delay, 0);
            delay.Register(change, 0);
            // Change Text's own output 0 continues the chain, so the chapter change only comes
            // after the text has been set.
            change.Register(changeChapter, 0);
            Guid signGuid = sign.GuidInstance;

            // The timer starts with the chapter, while Play's transition still runs.
            float startedAt = Time.time;
            Play();
            // Right after Play the one-second delay has not elapsed, so the sign still has its
            // default text.
            Assert.Equal("Text", TextOf(signGuid));
            // Waits until the second chapter is selected and no chapter is still loading.
            FramesUntil(() => AssetCache.Instance.SelectedChapter == second && !AssetCache.Instance.IsLoadingChapter);
            // At least one second of game time passed between just before Play and the chapter
            // change, which matches the Delay param.
            Assert.True(Time.time - startedAt >= 1f);
            Assert.Same(second, AssetCache.Instance.SelectedChapter);
            // The first chapter was left with the text the timer set.
            Assert.Contains("Later", Json.Serialize(first.SparksJson));

            // Stopping play returns to the first chapter, and the sign shows its default text
            // again. This holds even though the first chapter's saved sparks held "Later" during
            // play.
            PressPlay();
            WaitIdle(false);
            Assert.Same(first, AssetCache.Instance.SelectedChapter);
            Assert.Equal("Text", TextOf(signGuid));
        }

        [Fact]
        public void InPlayTheMapExplorerOverlayShowsTheCurrentStepOfThePlan()
        {
            LoadBuilderWithNewBook();
            Assert.Equal("", Device.Execute("click Step Manager Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click Step Manager(Clone)/Hierarchy/Toolbar/Add Step"));
            // Two steps are added to the plan, and when play starts the overlay is expected to
            // show step 1.
            Assert.Equal("", Device.Execute("click Step Manager(Clone)/Hierarchy/Toolbar/Add Step"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Player.Frames(2);

            Play();
            Player.Frames(2);
            Assert.Contains("Current Step: 1", Device.Execute("screen"));

            PressPlay();
            WaitIdle(false);
            Player.Frames(2);
            // After play stops, the overlay's step text is no longer on screen.
            Assert.DoesNotContain("Current Step:", Device.Execute("screen"));
        }

        [Fact]
        public void WhilePlayingAClickOnTheMapExplorersHudPressesAButtonSymbolWhichRunsItsEffect()
        {
            LoadBuilderWithNewBook();
            // A button in the middle of the HUD, its Pressed cause wired to the sign's Change Text.
            var hud = AddSpark<ScreenSpaceUISpark>("HUD");
            var sign = AddSpark<TextViewer>("Sign");
            var button = AddSpark<ButtonSymbol>("Button");
            // The button is placed inside the HUD's container, which is what lets a click on the
            // HUD's path reach it.
            hud.Container.AddSparkToContainer(button);
            // The image its model would have (the art is not here), for the click to land on.
            button.Actor.AddComponent<Image>();
            // The Pressed cause type is a non-public nested type of ButtonSymbol, found by
            // reflection by its name. GetNestedType returns null if that name does not match.
            var pressed = Cause.CreateInstance(typeof(ButtonSymbol).GetNestedType("CauseOnButtonPressed", BindingFlags.NonPublic), button);
            button.CauseInstances.Add(pressed);
            var change = Effect.CreateInstance(typeof(EffectChangeText), sign);
            change.GetParams()[0].SetValue("Pressed");
            sign.EffectInstances.Add(change);
            pressed.Register(change, 0);
            Guid signGuid = sign.GuidInstance;
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Player.Frames(2);

            // The explorer shows the HUD over the view while playing and hands clicks on to it.
            Play();
            Assert.Equal("Text", TextOf(signGuid));
            // The click targets the HUD under the map explorer panel, not the button's own path.
            Assert.Equal("", Device.Execute("click " + MapExplorer + "/HUD"));
            Player.Frames(2);
            // Two frames after the click, the button's cause has run Change Text on the sign.
            Assert.Equal("Pressed", TextOf(signGuid));

            PressPlay();
            WaitIdle(false);
            Assert.Equal("Text", TextOf(signGuid));
        }

        /// <summary>
        /// Name of the map editor panel's root object, used as the prefix of its click paths.
        /// </summary>
        const string MapEditor = "Map Editor(Clone)";

        [Fact]
        public void TheMapEditorZoomsToTheSelectionSelectsByClickAndDeletesWithUndo()
        {
            LoadBuilderWithNewBook();
            var crate = AddSpark<Entity>("Crate", ("ColliderType", "Box"));
            var barrel = AddSpark<Entity>("Barrel", ("ColliderType", "Box"));
            // The crate stays at the origin and the barrel sits 10 units along x. So zooming to
            // the crate should put the camera at x 0 and z 0, and a click in the view's middle
            // should fall on the crate.
            barrel.Actor.transform.position = new Vector3(10f, 0f, 0f);
            Player.Frames(2);

            // Zoom to the crate; then, with the barrel selected, a click in the middle of the view selects the crate alone.
            Assert.True(SelectionUtility.TryAddSelectedSpark(crate));
            Assert.Equal("", Device.Execute("click " + MapEditor + "/Toolbar/Zoom To Selected"));
            Player.Frames(2);
            Vector3 camera = GameObject.Find("Map Editor Camera").transform.position;
            Assert.Equal(0f, camera.x, 3);
            Assert.Equal(0f, camera.z, 3);
            // The selection is cleared so that only the barrel is selected when the view is
            // clicked.
            AssetCache.Instance.SelectedSparks.Clear();
            Assert.True(SelectionUtility.TryAddSelectedSpark(barrel));
            Assert.Equal("", Device.Execute("click " + MapEditor));
            Player.Frames(2);
            // The click replaces the barrel selection rather than adding the crate to it.
            Assert.Equal(new Spark[] { crate }, AssetCache.Instance.SelectedSparks);

            // Delete removes the selected crate only; Undo brings it back.
            Assert.Equal("", Device.Execute("click " + MapEditor + "/Toolbar/Delete"));
            Player.Frames(2);
            Assert.Equal(new Spark[] { barrel }, AssetCache.Instance.LoadedSparks);
            // After Delete only the barrel remains loaded and the crate's actor is inactive. Undo
            // brings the same crate object back into LoadedSparks and reactivates its actor.
            Assert.False(crate.Actor.activeSelf);
            Assert.Equal("", Device.Execute("click " + Ribbon + "RibbonMenuRight/Undo"));
            Player.Frames(2);
            Assert.Contains(crate, AssetCache.Instance.LoadedSparks);
            Assert.True(crate.Actor.activeSelf);
        }

        /// <summary>
        /// Name of the map explorer panel's root object, used as the prefix of its click paths and
        /// screen lines.
        /// </summary>
        const string MapExplorer = "Map Explorer(Clone)";

        [Fact]
        public void TheMapExplorerTurnsGravityOffAndOnAndReloadsTheChapter()
        {
            LoadBuilderWithNewBook();
            var crate = AddSpark<Entity>("Crate", ("ColliderType", "Box"));
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Player.Frames(2);
            // The loaded player's CharacterController, whose excludeLayers mask the Gravity toggle
            // changes.
            var player = AssetCache.Instance.LoadedPlayer.CharacterController;

            // Without gravity the player collides with nothing and flies; the help says so.
            Assert.Equal("", Device.Execute("click " + MapExplorer + "/Toolbar/Gravity"));
            Player.Frames(2);
            // ~0 has every bit set, so the mask excludes all layers from collision. Turning
            // gravity back on clears the mask to 0.
            Assert.Equal(~0, (int)player.excludeLayers);
            Assert.Contains(MapExplorer + "/Gravity Help \"Gravity is off\"", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("click " + MapExplorer + "/Toolbar/Gravity"));
            Player.Frames(2);
            Assert.Equal(0, (int)player.excludeLayers);
            Assert.DoesNotContain("Gravity is off", Device.Execute("screen"));

            // Reload builds the chapter's sparks anew.
            Assert.Equal("", Device.Execute("click " + MapExplorer + "/Toolbar/Reload Chapter"));
            Player.Frames(2);
            // Loading runs over several frames, so this waits until no chapter is loading any
            // more.
            FramesUntil(() => !AssetCache.Instance.IsLoadingChapter);
            var reloaded = Find<Entity>(crate.GuidInstance);
            // The crate's Guid now belongs to a new Entity object, so a reference held from before
            // the reload points at the old one.
            Assert.NotSame(crate, reloaded);
            Assert.True(reloaded.Actor.activeInHierarchy);
        }

        [Fact]
        public void TheMapExplorerSwitchesBetweenFirstAndThirdPerson()
        {
            LoadBuilderWithNewBook();
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Player.Frames(2);
            // The explorer opens in first person, shown as the toggle being on.
            Assert.Contains(MapExplorer + "/Toolbar/First Person [toggle on]", Device.Execute("screen"));
            var movement = UnityEngine.Object.FindAnyObjectByType<PlayerMovement>();

            // Turning First Person off switches the scheme to third person and clears
            // UseCameraMovement. Clicking it again restores both.
            Assert.Equal("", Device.Execute("click " + MapExplorer + "/Toolbar/First Person"));
            Player.Frames(2);
            Assert.Equal(ValdeDor.Common.Utilities.Constants.PlayerCameraScheme.ThirdPerson, PlayerControls.CurrentScheme);
            Assert.False(movement.UseCameraMovement);
            Assert.Equal("", Device.Execute("click " + MapExplorer + "/Toolbar/First Person"));
            Player.Frames(2);
            Assert.Equal(ValdeDor.Common.Utilities.Constants.PlayerCameraScheme.FirstPerson, PlayerControls.CurrentScheme);
            Assert.True(movement.UseCameraMovement);
        }
    }
}
