/*
 * Manages the audio file list for audio Sparks and is enabled only for the Audio config type and
 * its subclasses. On build in batch mode each listed file is handed to the window as a batched
 * file, otherwise all of them are attached as supplemental files of a single Spark. Loading a
 * Spark adds its bundled assets whose extension is wav, ogg or mp3 to the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.SparkCreationUtility.Utilities;
using TMPro;
using UnityEngine;

namespace ValdeDor.SparkCreationUtility.Sections 
{
    public class AudioFileSection : SparkCreationUtilitySection
    {
        protected internal const string NoAudioFilesWereProvidedErrorMessage = "Audio Sparks require at least one audio file.";

        [Space]
        [SerializeField]
        private TMP_Text title;
        
        [SerializeField]
        private BatchFileContainerControl fileContainerControl;
        
        /// <summary>
        /// Stored without the leading dot and compared case-insensitively by IsAudioFile.
        /// </summary>
        private readonly string[] AUDIO_FILE_EXTENSIONS = {
            "wav",
            "ogg",
            "mp3"
        };

        protected override void OnSparkTypeLoaded(Type typeLoaded)
        {
            if (!typeof(Common.Assets.Types.Sparks.Configs.Audio).IsAssignableFrom(typeLoaded))
            {
                Disable();
            }
            else
            {
                Enable();
            }
        }
        
        /// <summary>
        /// Only the heading changes between modes; the same file list serves both.
        /// </summary>
        protected override void OnBatchModeChanged(bool isBatchMode)
        {
            title.text = isBatchMode ? "Audio Sparks to be Created" : "Audio Files Included";
        }
        
        protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
        {
            // An exact type match is required, so other Spark types pass through untouched.
            if (window.SparkBaseType != typeof(Common.Assets.Types.Sparks.Configs.Audio))
            {
                return SparkBuildResult.Successful;
            }

            // An empty list is rejected in both batch mode and single-Spark creation.
            if (window.IsBatchMode)
            {
                List<string> files = fileContainerControl.GetFiles();
                if (files.Count == 0)
                {
                    return SparkBuildResult.Failed(NoAudioFilesWereProvidedErrorMessage);
                }

                _window.BatchedFiles = files;
            }
            else
            {
                List<string> files = fileContainerControl.GetFiles();
                if (files.Count == 0)
                {
                    return SparkBuildResult.Failed(NoAudioFilesWereProvidedErrorMessage);
                }

                // Appended to any supplemental files other sections have already added.
                window.SupplementalFiles.AddRange(files);
            }
            
            return SparkBuildResult.Successful;
        }

        protected override void OnSparkLoaded(Common.Assets.Types.Sparks.Spark spark)
        {
            IEnumerable<string> audioFiles = spark.BundledAssets.Where(IsAudioFile);
            // New rows are added to the existing ones; the list is not cleared first.
            fileContainerControl.AddNewRows(audioFiles.ToArray());
        }
        
        /// <summary>
        /// Does nothing when no file control is assigned.
        /// </summary>
        public void ResetFiles()
        {
            if (fileContainerControl == null)
            {
                return;
            }
            fileContainerControl.ClearRows();
        }
        
        protected override void OnTemplateLoaded(TemplateMetadata metadata)
        {
            //Do nnothing
        }

        /// <summary>
        /// Example: "Theme.OGG" yields "OGG", which matches "ogg"; a path without an extension
        /// matches none.
        /// </summary>
        private bool IsAudioFile(string path)
        {
            // The file extension is compared to the known audio extensions, ignoring case.
            string extension = System.IO.Path.GetExtension(path).TrimStart('.');
            return AUDIO_FILE_EXTENSIONS.Any(ext => string.Equals(ext, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
