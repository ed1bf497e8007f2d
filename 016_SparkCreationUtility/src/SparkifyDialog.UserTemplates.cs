using System;
using System.IO;
using Newtonsoft.Json;
using ValdeDor.SparkCreationUtility.Utilities;

public partial class SparkifyDialog
{
    #region User Templates

    /// <summary>
    /// TemplateManager.OnSaveTemplate: writes the dialog's current setup to the template folder as
    /// TemplateManager.LoadTemplate reads it (Metadata.txt, the Ember scripts under Scripts, the
    /// supplemental files under Assets with DLLs at the root), then raises OnTemplateSaved.
    /// </summary>
    private void TemplateSaveHandler(string templateFolder, string oldTemplateName)
    {
        if (_selectedTemplateMetadata == null)
        {
            ShowTemplateSelection();
            return;
        }

        // The sections fill the metadata and the file lists as they do for Create.
        var metadata = BuildSparkMetadata();
        if (!TryCollectSectionData(out var failureTitle, out var validationErrors))
        {
            ShowFailureDialog(failureTitle, string.Join("\n", validationErrors));
            return;
        }

        // The template keeps what the template it was made from says of its model.
        TemplateMetadata template = JsonConvert.SerializeObject(metadata);
        template.ModelType = _selectedTemplateMetadata.ModelType;
        template.RequireModel = _selectedTemplateMetadata.RequireModel;

        Directory.CreateDirectory(Path.Combine(templateFolder, SCRIPTS_DIRECTORY_NAME));
        Directory.CreateDirectory(Path.Combine(templateFolder, ASSETS_DIRECTORY_NAME));
        File.WriteAllText(Path.Combine(templateFolder, "Metadata.txt"), JsonConvert.SerializeObject(template, Formatting.Indented));
        foreach (var scriptPath in SupplementalScripts)
        {
            CopyIntoTemplate(scriptPath, Path.Combine(templateFolder, SCRIPTS_DIRECTORY_NAME));
        }

        foreach (var filePath in SupplementalFiles)
        {
            CopyIntoTemplate(filePath, string.Equals(Path.GetExtension(filePath), ".dll", StringComparison.OrdinalIgnoreCase)
                ? templateFolder
                : Path.Combine(templateFolder, ASSETS_DIRECTORY_NAME));
        }

        OnTemplateSaved?.Invoke(templateFolder, oldTemplateName);
    }

    private static void CopyIntoTemplate(string filePath, string folder)
    {
        var target = Path.Combine(folder, Path.GetFileName(filePath));
        // Saving over the template a file came from leaves that file in place.
        if (Path.GetFullPath(filePath) != Path.GetFullPath(target))
        {
            File.Copy(filePath, target, true);
        }
    }

    /// <summary>
    /// TemplateManager.OnOpenTemplate: the template is loaded as a built-in one is, its type taken
    /// from its metadata when the opener gives none. The creation form is shown first: its sections
    /// wake when it first shows, and only sections awake take the template's data in.
    /// </summary>
    private void TemplateOpenHandler(TemplateMetadata metadata, Type sparkType)
    {
        ShowCreation();
        SelectTemplate(CurrentTemplateName, sparkType ?? ValdeDor.Common.Utilities.Instantiate.GetTypeFromString(metadata.Type));
        TemplateLoadedHandler(metadata);
    }

    #endregion
}
