/*
 * Turns package failures into modal dialogs and log entries. Single-file open and import failures
 * for books and subgraphs share one path. That path picks a title and body from the rejection kind
 * and offers a prefilled support request. Export results produce a dialog only when the export
 * failed or cleanup left a warning. Batches of rejections are logged one by one, then summarized
 * in a single dialog that groups them by reason and caps how many file names it lists. Support
 * text combines the failure code, app version, build identifier, OS and file name, with each
 * free-form value cleaned and trimmed before it is escaped into a URL query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;

namespace ValdeDor.Common.Assets.Packages
{
    public static class PackageRejectionReporter
    {
        /// <summary>
        /// Caps the total number of file names across all groups in BuildBody, not the number per
        /// group. Every rejection beyond it is only counted in the trailing "and N more" line.
        /// </summary>
        public const int MAX_LISTED_FILES = 10;
        private const string CLOSE_BUTTON_TEXT = "Close";

        /// <summary>
        /// Uses the enum name of the failure reason as the failure code. BuildSupportDescription
        /// keeps it only if that name matches a case in GetSupportDiagnostic; otherwise it reports
        /// ValidationFailed.
        /// </summary>
        public static void ShowBookFailure(PackageAdmissionResult admission, string filePath)
        {
            ShowContentFailure(admission.RejectionKind, "book", "open", filePath, admission.FailureReason.ToString());
        }

        /// <summary>
        /// The failure code passes through unchanged, so any string outside the
        /// GetSupportDiagnostic table becomes ValidationFailed in the support details.
        /// </summary>
        public static void ShowSubgraphFailure(ContentRejectionKind kind, string filePath, string failureCode)
        {
            ShowContentFailure(kind, "subgraph", "import", filePath, failureCode);
        }

        /// <summary>
        /// Content appears as given in the title and lowercased in the body, so callers pass a
        /// capitalized noun. A null result, or a success with no cleanup warning, shows and logs
        /// nothing.
        /// </summary>
        public static void ShowExportResult(PackageWriteResult result, string content, string filePath)
        {
            if (result == null || (result.IsSuccess && string.IsNullOrEmpty(result.CleanupWarning)))
                return;

            // A null path gives an empty file name instead of letting GetFileName throw.
            string fileName = System.IO.Path.GetFileName(filePath ?? string.Empty);
            string title, body;
            if (result.IsSuccess)
            {
                title = $"{content} Exported with a Warning";
                body = $"Your {content.ToLowerInvariant()} was exported to '{fileName}'. Temporary-file cleanup needs attention.\n\n{result.CleanupWarning}";
            }
            else
            {
                title = $"Unable to Export {content}";
                body = $"Obderex Builder could not export '{fileName}'.\n\n{result.ErrorMessage}";
                // A failed export that also left a cleanup warning shows both the error message
                // and the warning, separated by a blank line.
                if (!string.IsNullOrEmpty(result.CleanupWarning))
                {
                    body += "\n\n" + result.CleanupWarning;
                }

                // The error is logged only on failure; the cleanup warning is logged below in both
                // branches.
                LogUtility.LogError($"{title} '{fileName}': {result.ErrorMessage}");
            }

            if (!string.IsNullOrEmpty(result.CleanupWarning))
            {
                LogUtility.LogWarning($"{title}: {result.CleanupWarning}");
            }

            // Logging already happened above, so without a dialog manager the problem is still
            // recorded, just not shown.
            if (ModalDialogManager.Instance == null)
            {
                return;
            }

            ModalDialogManager.Instance.ShowDialog(
                title,
                body,
                new List<ModalDialogButton>
                {
                    new ModalDialogButton { Text = CLOSE_BUTTON_TEXT }
                });
        }

        /// <summary>
        /// Title and body switch on the same kind, and their default arms cover every other kind.
        /// The action word appears only in the older-format body and picks "imported" versus
        /// "opened" in the default body.
        /// </summary>
        private static void ShowContentFailure(ContentRejectionKind kind, string content, string action, string filePath, string failureCode)
        {
            string title = kind switch
            {
                ContentRejectionKind.OlderFormat => $"This {content} uses an older format",
                ContentRejectionKind.NewerFormat => $"This {content} uses a newer format",
                ContentRejectionKind.UnsupportedFeatures => $"This {content} requires unsupported features",
                ContentRejectionKind.UnsupportedFormat => $"This {content} uses an unsupported format",
                ContentRejectionKind.MissingFile => $"This {content} could not be found",
                ContentRejectionKind.Unreadable => $"This {content} could not be read",
                _ => $"This {content} contains invalid data"
            };
            string body = kind switch
            {
                ContentRejectionKind.OlderFormat => $"This {content} was saved in a format that this version of Obderex Builder can’t {action}. Contact Obderex Support for help updating your {content}, or if you think this message is a mistake.",
                ContentRejectionKind.NewerFormat => $"This {content} requires a newer version of Obderex Builder. Contact Obderex Support for help finding a supported version.",
                ContentRejectionKind.UnsupportedFeatures => $"This {content} requires features that this version of Obderex Builder does not support. Contact Obderex Support for help.",
                ContentRejectionKind.UnsupportedFormat => $"This {content} uses a format that this version of Obderex Builder does not support. Contact Obderex Support for help.",
                ContentRejectionKind.MissingFile => $"The {content} file could not be found. Check that it has not been moved or deleted, then try again.",
                ContentRejectionKind.Unreadable => $"Obderex Builder could not read this {content}. The file may be damaged, inaccessible, or protected with an unavailable password.",
                _ => $"This {content} contains missing, conflicting, or incorrectly formatted data and cannot be {(action == "import" ? "imported" : "opened")}. Contact Obderex Support for help."
            };

            // Any content other than "book" is described as importing a subgraph.
            string supportSummary = $"Obderex Builder - Help {(content == "book" ? "opening a book" : "importing a subgraph")}";
            // Inside the editor no packaged build GUID applies, so a fixed label is reported as
            // the build identifier instead.
            string version = Application.isEditor ? "Unity Editor (not a packaged build)" : Application.buildGUID;
            string details = BuildSupportDescription(content, filePath, failureCode, Application.version, version, SystemInfo.operatingSystem);
            // The URL and details are built once here and captured by the button callbacks, so
            // each press sends the same text.
            string url = BuildSupportUrl(supportSummary, details);
            string finalBody = body + $"\n\nWe’ll open our support form with your Builder version and error details filled in. You can review the information and attach your {content} before submitting.";
            finalBody += "\n\nIf the form does not retain the details, use Copy Support Details and paste them into the form.";
            // Both support buttons leave the dialog open, so the user can open the form and then
            // still copy the details if the form drops them.
            ModalDialogManager.Instance.ShowDialog(
                title,
                finalBody,
                new List<ModalDialogButton>
                {
                    new ModalDialogButton
                    {
                        // If OpenURL throws, a second dialog steers the user to copying the
                        // details instead.
                        Text = "Contact Support",
                        CloseDialogOnPress = false,
                        OnButtonPressed = () =>
                        {
                            try { Application.OpenURL(url); }
                            catch (Exception)
                            {
                                ModalDialogManager.Instance.ShowDialog(
                                    "Could not open support",
                                    "Please use Copy Support Details and open the support portal from Report Bug.",
                                    new List<ModalDialogButton> { new ModalDialogButton { Text = CLOSE_BUTTON_TEXT } });
                            }
                        }
                    },
                    new ModalDialogButton
                    {
                        Text = "Copy Support Details",
                        SeparateRow = true,
                        CloseDialogOnPress = false,
                        OnButtonPressed = () => GUIUtility.systemCopyBuffer = $"Summary: {supportSummary}\n\n{details}"
                    },
                    new ModalDialogButton { Text = CLOSE_BUTTON_TEXT }
                });
        }

        /// <summary>
        /// Both query values go through Uri.EscapeDataString, so newlines, spaces and ampersands in
        /// the description stay inside their parameter.
        /// </summary>
        public static string BuildSupportUrl(string summary, string description) =>
            "https://servicedesk.example/servicedesk/customer/portal/100/group/100/create/205" +
            $"?summary={Uri.EscapeDataString(summary)}" +
            $"&description={Uri.EscapeDataString(description)}";

        /// <summary>
        /// Builds a plain-text request body with one labelled line per value. An unknown or null
        /// failure code is replaced by ValidationFailed with a generic diagnostic, so only codes
        /// from the known table ever reach support.
        /// </summary>
        public static string BuildSupportDescription(string content, string filePath, string failureCode, string version, string build, string operatingSystem)
        {
            string diagnostic = GetSupportDiagnostic(failureCode);
            if (diagnostic == null)
            {
                failureCode = "ValidationFailed";
                diagnostic = "Content validation failed.";
            }

            // Backslashes become forward slashes so a Windows path yields just its last segment on
            // any platform, e.g. "C:\\books\\story.zip" gives "story.zip".
            string fileName = System.IO.Path.GetFileName((filePath ?? string.Empty).Replace('\\', '/'));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(content == "book" ? "I need help opening or updating my book." : "I need help importing or updating my subgraph.");
            builder.AppendLine();
            builder.AppendLine("Details supplied by Obderex Builder");
            // The limits of 40, 80, 120 and 180 characters keep each value, and so the escaped
            // URL, bounded in length.
            builder.AppendLine("Builder version: " + CompactSupportValue(version, 40));
            builder.AppendLine("Build identifier: " + CompactSupportValue(build, 80));
            builder.AppendLine("Operating system: " + CompactSupportValue(operatingSystem, 120));
            builder.AppendLine((content == "book" ? "Book" : "Subgraph") + " filename: " + CompactSupportValue(fileName, 180));
            builder.AppendLine("Validation failure: " + failureCode);
            builder.AppendLine("Diagnostic: " + diagnostic);
            builder.AppendLine();
            builder.AppendLine("Additional information:");
            builder.AppendLine("[Please add anything else you would like support to know.]");
            builder.AppendLine();
            builder.Append("If you can share the affected " + content + ", please attach it to this request.");
            return builder.ToString();
        }

        /// <summary>
        /// Null or whitespace-only input becomes "Unavailable". Control characters such as newlines
        /// and tabs are removed first, so a value cannot break the one-line layout, and the limit
        /// is measured on what remains.
        /// </summary>
        private static string CompactSupportValue(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unavailable";
            value = new string(value.Where(character => !char.IsControl(character)).ToArray());
            if (value.Length <= limit) return value;
            // If the last kept character is a high surrogate, it is dropped so a surrogate pair is
            // not split. With a limit of 40 and a high surrogate at index 39, the result is the
            // first 39 characters plus "...".
            if (char.IsHighSurrogate(value[limit - 1])) limit--;
            return value.Substring(0, limit) + "...";
        }

        /// <summary>
        /// Returns null for any code not listed, which BuildSupportDescription treats as its cue to
        /// fall back to the generic diagnostic.
        /// </summary>
        private static string GetSupportDiagnostic(string code)
        {
            switch (code)
            {
                case "FileNotFound": return "The selected file was not found.";
                case "UnsupportedExtension": return "The file extension is unsupported.";
                case "ArchiveUnreadable": return "The package archive could not be read.";
                case "MissingManifest": return "Required Manifest.json is missing.";
                case "InvalidManifestLocation": return "Manifest.json is not at the expected location or has incorrect casing.";
                case "DuplicateManifest": return "The package contains duplicate manifests.";
                case "MalformedManifest": return "Manifest.json is malformed or contains invalid properties.";
                case "FormatMismatch": return "The declared package format does not match its extension.";
                case "UnsupportedSchema": return "The declared package version is unsupported.";
                case "UnsupportedMinimumReader": return "The declared minimum reader version is unsupported.";
                case "InvalidMemberPath": return "A package member path is invalid.";
                case "DuplicateMember": return "The package contains duplicate member declarations or entries.";
                case "ForbiddenMember": return "The package contains a forbidden member.";
                case "MissingRequiredMember": return "A required package member is missing.";
                case "UndeclaredMember": return "A package member is not declared in the manifest.";
                case "OptionalMemberUnsupported": return "An optional package member is unsupported.";
                case "InvalidCapability": return "A capability declaration is invalid.";
                case "UnknownCapability": return "A required capability is unsupported.";
                case "MissingCapability": return "A required capability declaration is missing.";
                case "InvalidCapabilityData": return "Required feature data or its filename is invalid.";
                case "EmptySubgraph": return "The subgraph document is empty.";
                case "MissingSubgraphVersion": return "The subgraph has no schema version declaration.";
                case "InvalidSubgraphVersion": return "The subgraph version declaration is invalid or conflicting.";
                case "UnsupportedSubgraphVersion": return "The declared subgraph version is unsupported.";
                case "MalformedSubgraph": return "The subgraph document could not be parsed or reconstructed.";
                case "SubgraphReadFailed": return "The subgraph file could not be read.";
                default: return null;
            }
        }

        /// <summary>
        /// A null or empty collection does nothing. Otherwise each rejection is logged in full when
        /// logRejections is set, while the dialog shows only the capped summary from BuildBody.
        /// </summary>
        public static void Report(
            string title,
            IReadOnlyCollection<PackageRejection> rejections,
            bool logRejections = true)
        {
            if (rejections == null || rejections.Count == 0)
                return;

            if (logRejections)
            {
                foreach (var rejection in rejections)
                {
                    LogUtility.LogError(
                        $"Package rejected '{rejection.FilePath}' ({rejection.FailureReason}): {rejection.Diagnostic}");
                }
            }

            // Skipping the dialog here still leaves the log entries written above.
            if (ModalDialogManager.Instance == null)
                return;

            ModalDialogManager.Instance.ShowDialog(
                title,
                BuildBody(rejections),
                new List<ModalDialogButton>
                {
                    new ModalDialogButton { Text = CLOSE_BUTTON_TEXT }
                });
        }

        /// <summary>
        /// Groups appear in ReasonGroup declaration order, since ordering by an enum key uses its
        /// underlying value. File names within a group are sorted case-insensitively, and one
        /// counter runs across all groups.
        /// </summary>
        public static string BuildBody(IReadOnlyCollection<PackageRejection> rejections)
        {
            if (rejections == null || rejections.Count == 0)
                return string.Empty;

            var groups = rejections
                .GroupBy(GetReasonGroup)
                .OrderBy(group => group.Key);
            var body = new StringBuilder();
            int listed = 0;

            foreach (var group in groups)
            {
                // Checked before writing the heading, so once the cap is reached no empty heading
                // is added for the next group.
                if (listed >= MAX_LISTED_FILES)
                    break;
                if (body.Length > 0)
                    body.Append("\n\n");
                body.Append(GetReasonHeading(group.Key));

                // Only the file name is shown, not the full path. Duplicate names from different
                // folders are listed separately.
                var fileNames = group
                    .Select(rejection => System.IO.Path.GetFileName(rejection.FilePath))
                    .OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase);

                foreach (var fileName in fileNames)
                {
                    if (listed >= MAX_LISTED_FILES)
                        break;
                    body.Append("\n- " + fileName);
                    listed++;
                }
            }

            // Hidden is the total minus what was listed; for example, 13 rejections give 10 listed
            // lines and "and 3 more".
            int hidden = rejections.Count - listed;
            if (hidden > 0)
            {
                body.Append($"\n\nand {hidden} more. See the Console for the full list.");
            }

            return body.ToString();
        }

        /// <summary>
        /// Declaration order sets the order of sections in the dialog body, so reordering members
        /// reorders the dialog.
        /// </summary>
        private enum ReasonGroup
        {
            OlderFormat,
            NewerFormat,
            UnsupportedFormat,
            UnsupportedFeatures,
            MissingFile,
            Unreadable,
            Invalid,
            NotLoaded
        }

        private static ReasonGroup GetReasonGroup(PackageRejection rejection)
        {
            // A None failure reason is checked before the kind, so such a rejection lands under
            // NotLoaded whatever kind it carries.
            if (rejection.FailureReason == PackageRejectionReason.None)
                return ReasonGroup.NotLoaded;

            // Any kind without its own arm, including invalid data, falls into the Invalid group.
            return rejection.RejectionKind switch
            {
                ContentRejectionKind.OlderFormat => ReasonGroup.OlderFormat,
                ContentRejectionKind.NewerFormat => ReasonGroup.NewerFormat,
                ContentRejectionKind.UnsupportedFormat => ReasonGroup.UnsupportedFormat,
                ContentRejectionKind.UnsupportedFeatures => ReasonGroup.UnsupportedFeatures,
                ContentRejectionKind.MissingFile => ReasonGroup.MissingFile,
                ContentRejectionKind.Unreadable => ReasonGroup.Unreadable,
                _ => ReasonGroup.Invalid
            };
        }

        /// <summary>
        /// Invalid has no arm of its own and takes the default heading, as would any value added to
        /// the enum later.
        /// </summary>
        private static string GetReasonHeading(ReasonGroup group)
        {
            return group switch
            {
                ReasonGroup.OlderFormat => "Saved in an older format that this version can't open:",
                ReasonGroup.NewerFormat => "Saved in a newer format that this version can't open:",
                ReasonGroup.UnsupportedFormat => "Uses a format that this version can't open:",
                ReasonGroup.UnsupportedFeatures => "Requires features that this version doesn't support:",
                ReasonGroup.MissingFile => "Files could not be found:",
                ReasonGroup.Unreadable => "Damaged or unreadable:",
                ReasonGroup.NotLoaded => "Could not be loaded:",
                _ => "Not a valid Obderex package:"
            };
        }
    }
}
