/*
 * Loads a zipped preset package into the open chapter. LoadPreset only chooses how to start the
 * work: during authoring it goes through BrowserUtility.RunAuthoringImport, otherwise the task is
 * started and discarded. LoadPresetAsync admits the package, extracts it, reads the optional
 * position file and each spark JSON, and gives the sparks new instance GUIDs. It then remaps the
 * position keys to those GUIDs and loads the sparks. Finally it either destroys them or registers
 * them in the cache, records them for undo and hands a Preset to onLoaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modalities.Presets
{
    /// <summary>
    /// Loads preset packages: PositionData.json plus one JSON file per spark. The sparks get fresh
    /// instance GUIDs (links between them kept), so one preset can be dropped more than once.
    /// </summary>
    public static class PresetManager
    {
        private const string PositionDataFile = "PositionData.json";

        /// <summary>
        /// Loads the preset at path, adds its sparks to the open chapter as one undoable step and
        /// calls onLoaded. When stillValid returns false once loading ends, the sparks are
        /// destroyed and onLoaded is not called.
        /// </summary>
        public static void LoadPreset(string path, Action<Preset> onLoaded, Func<bool> stillValid = null)
        {
            if (Singleton<StateData>.Instance.CurrentState == Constants.SystemState.Authoring)
                BrowserUtility.RunAuthoringImport(() => LoadPresetAsync(path, onLoaded, stillValid));
            else
                _ = LoadPresetAsync(path, onLoaded, stillValid);
        }

        private static async Task LoadPresetAsync(string path, Action<Preset> onLoaded, Func<bool> stillValid)
        {
            // A package that fails admission is only logged; onLoaded is never called.
            var admission = PackageAdmissionService.Admit(path);
            if (!admission.IsSuccess)
            {
                PackageAdmissionService.LogFailure(path, admission);
                return;
            }

            var files = new ZipReader(path).Extract().ToList();
            var positionFile = files.FirstOrDefault(file => file.Name == PositionDataFile);
            // With no PositionData.json in the package, the Preset's PositionData stays null.
            var positionData = positionFile == null
                ? null
                : Json.Deserialize<PresetPositionData>(await File.ReadAllTextAsync(positionFile.FullName));

            var sparkJsons = new List<Spark.Json>();
            // Every other .json except Manifest.json is read as a spark; a file that deserializes
            // to null is skipped.
            foreach (var file in files.Where(file => file.Extension == ".json"
                                                     && file.Name != PositionDataFile
                                                     && file.Name != "Manifest.json"))
            {
                var sparkJson = Json.Deserialize<Spark.Json>(await File.ReadAllTextAsync(file.FullName));
                if (sparkJson != null)
                    sparkJsons.Add(sparkJson);
            }

            sparkJsons = AssetCloneUtilities.ReplaceSparkInstanceGuids(sparkJsons, out var newGuids);
            if (positionData?.RelativePositions != null)
            {
                // Offsets whose GUID matches no loaded spark are dropped, and the rest are rekeyed
                // to the new GUIDs; e.g. an old key A that was replaced by B becomes key B.
                positionData.RelativePositions = positionData.RelativePositions
                    .Where(pair => newGuids.ContainsKey(pair.Key))
                    .ToDictionary(pair => newGuids[pair.Key], pair => pair.Value);
            }

            var sparks = (await SparkJsonLoader.Instance.Load(sparkJsons)).ToList();
            // This check comes after the awaited load, since the caller's target may have gone
            // away while loading ran.
            if (stillValid != null && !stillValid())
            {
                foreach (var spark in sparks)
                    spark.Destroy();
                return;
            }

            var cache = Singleton<AssetCache>.Instance;
            foreach (var spark in sparks)
                cache.LoadedSparks.Add(spark);
            // One command per spark inside a single RecordChange, so one undo removes the whole
            // preset.
            UndoManager.RecordChange("Spawn Preset",
                sparks.Select(spark => (ICommand)new SparkCreateCommand(spark, true)).ToArray());

            onLoaded?.Invoke(new Preset(sparks, positionData));
        }
    }
}
