/*
 * Holds one Ember script row. The file browser supplies a path, and the row shows the file name
 * and checks the script in stages: the extension first, then whether the file exists, then a scan
 * of the leading // header lines for Name and Type entries. Which headers are required depends on
 * EmberScriptType: Cause needs none, Effect needs Name, and Trait needs Name plus a supported
 * Type.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using ValdeDor.SparkCreationUtility.Controls;
using UnityEngine;
using UnityEngine.Serialization;

public class EmberDataRow : ToggleableDataRow
{
    /// <summary>
    /// Both patterns need at least one word character after the colon and allow spaces around it,
    /// so "// Name: Spark" matches but a bare "//Name:" does not.
    /// </summary>
    private const string NAME_LINE_REGEX = @"\/\/\s*Name:\s*(\w+)";
    private const string TYPE_LINE_REGEX = @"\/\/\s*Type:\s*(\w+)";

    public enum EmberScriptTypeEnum
    {
        Cause,
        Effect,
        Trait
    }

    [FormerlySerializedAs("emberScriptType")]
    public EmberScriptTypeEnum EmberScriptType;

    [SerializeField]
    private FileBrowserButton browseButton;

    private string _filePath;
    private string _fileName;

    protected override void Start()
    {
        base.Start();
        if (browseButton != null)
        {
            browseButton.OnFileBrowserClosed += SetFilePath;
        }
    }

    public string GetFileName()
    {
        return _fileName;
    }

    public string GetFilePath()
    {
        return _filePath;
    }

    /// <summary>
    /// A null path is ignored and the previous path stays. Otherwise the row stores the path, shows
    /// only its file name without raising the field's change event, and runs the extension-only
    /// check, whose result is discarded here.
    /// </summary>
    public void SetFilePath(string path)
    {
        if (path == null)
        {
            return;
        }

        _filePath = path;
        _fileName = Path.GetFileName(path);
        textField.SetTextWithoutNotify(_fileName);
        ValidateScript();
    }

    public bool ValidateScript()
    {
        return TryValidateScript(out _, false);
    }

    public bool TryValidateScript(out string errorMessage, bool validateFileContents = true)
    {
        if (string.IsNullOrWhiteSpace(_filePath) ||
            !string.Equals(Path.GetExtension(_filePath), ".ember", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = $"Ember script '{GetDisplayName()}' must use the .ember extension.";
            return false;
        }

        if (!validateFileContents)
        {
            errorMessage = string.Empty;
            return true;
        }

        if (!File.Exists(_filePath))
        {
            errorMessage = $"Ember script '{GetDisplayName()}' does not exist.";
            return false;
        }

        if (EmberScriptType == EmberScriptTypeEnum.Cause)
        {
            errorMessage = string.Empty;
            return true;
        }

        var hasName = false;
        var hasSupportedType = false;

        // ReadLines reads lazily, so the break stops reading at the first line that is neither
        // blank nor starts with //, and headers placed after code are never seen. A line with
        // spaces before // also ends the scan. Example: "// Name: Spark", "// Type: float", "x =
        // 1" sets both flags and stops at the third line.
        foreach (var line in File.ReadLines(_filePath))
        {
            if (!line.StartsWith("//") && !string.IsNullOrWhiteSpace(line))
            {
                break;
            }

            if (Regex.IsMatch(line, NAME_LINE_REGEX))
            {
                hasName = true;
            }

            var typeMatch = Regex.Match(line, TYPE_LINE_REGEX);
            if (typeMatch.Success && typeMatch.Groups.Count > 1)
            {
                // One supported Type line is enough, and an unsupported Type line later on does
                // not clear an earlier match.
                hasSupportedType |= IsSupportedTraitType(typeMatch.Groups[1].Value);
            }
        }

        if (!hasName)
        {
            errorMessage = $"Ember {EmberScriptType} script '{GetDisplayName()}' must include a //Name: header.";
            return false;
        }

        if (EmberScriptType != EmberScriptTypeEnum.Trait)
        {
            errorMessage = string.Empty;
            return true;
        }

        if (!hasSupportedType)
        {
            errorMessage = $"Ember Trait script '{GetDisplayName()}' must include a supported //Type: header: string, bool, float, or int.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// The check is case-sensitive, with boolean and integer accepted as aliases, so "Float" is
    /// rejected.
    /// </summary>
    private static bool IsSupportedTraitType(string typeName)
    {
        return typeName == "string" ||
               typeName == "bool" ||
               typeName == "boolean" ||
               typeName == "float" ||
               typeName == "int" ||
               typeName == "integer";
    }

    /// <summary>
    /// Falls back from the file name to the full path and then to "Unknown", so error messages
    /// always name something.
    /// </summary>
    private string GetDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_fileName))
        {
            return _fileName;
        }

        if (!string.IsNullOrWhiteSpace(_filePath))
        {
            return _filePath;
        }

        return "Unknown";
    }
}
