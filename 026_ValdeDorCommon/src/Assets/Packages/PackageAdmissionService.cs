/*
 * Admits package archives by checking that the file exists, that its extension maps to a package
 * format, and that the archive contents match its manifest. Admit turns every rejection and every
 * exception into a PackageAdmissionResult, so callers branch on IsSuccess instead of catching.
 * Validate runs the checks in a fixed order and returns the first failure: archive member paths,
 * the root manifest, schema versions, capability lists, declared members, archive members against
 * declarations, capability handlers, and finally the files each format requires. TryReadMemberText
 * runs the full admission and then opens the archive again to read a single member.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Packages {
  public static class PackageAdmissionService {
    /// <summary>
    /// Passes false, so any manifest member marked Optional is rejected.
    /// </summary>
    public static PackageAdmissionResult Admit(string packagePath) =>
      Admit(packagePath, false);

    public static PackageAdmissionResult Admit(string packagePath,
      bool preserveOptionalBookMembers) {
      if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath)) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.FileNotFound,
          $"Package file '{packagePath}' was not found.");
      }
      // The format inferred from the extension is later required to equal the format the manifest
      // declares.
      if (!PackageFormatUtility.TryFromPath(packagePath, out var expectedFormat)) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.UnsupportedExtension,
          $"Package '{packagePath}' does not use a supported Northwind package extension.");
      }

      // Any exception while opening or validating becomes ArchiveUnreadable, with the exception
      // type name and message included in the diagnostic.
      try {
        using var reader = new ArchivePackageMemberReader(packagePath, NetworkManager.AuthToken);
        return Validate(expectedFormat, reader, preserveOptionalBookMembers);
      }
      catch (System.Exception exception) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.ArchiveUnreadable,
          $"Package archive '{packagePath}' could not be read: {exception.GetType().Name}: {exception.Message}");
      }
    }

    public static void LogFailure(string packagePath, PackageAdmissionResult result) {
      // Does nothing for a null result or a successful one, so it can be called after every
      // admission.
      if (result == null || result.IsSuccess) return;
      LogUtility.LogError(
        $"Package admission rejected '{packagePath}' ({result.FailureReason}): {result.DeveloperDiagnostic}");
    }

    /// <summary>
    /// With matchFileNameIgnoreCase set, memberPath is treated as a bare file name. It is compared
    /// with the last segment of each member path while ignoring case, and exactly one member must
    /// match. For example, "book.json" resolves to "Data/Book.json", while zero or two matches fail
    /// with different messages.
    /// </summary>
    public static bool TryReadMemberText(string packagePath,
                                         string memberPath,
                                         out string contents,
                                         out string error,
                                         bool matchFileNameIgnoreCase = false) {
      // Assigned up front so the out value is set on every return path. Error is assigned
      // separately on each failure path.
      contents = string.Empty;
      // Reading is refused unless the whole package passes admission, with optional members
      // rejected.
      var admission = Admit(packagePath);
      if (!admission.IsSuccess) {
        error = admission.DeveloperDiagnostic;
        return false;
      }
      try {
        using var reader = new ArchivePackageMemberReader(packagePath, NetworkManager.AuthToken);
        if (matchFileNameIgnoreCase) {
          var matchingPaths = reader.MemberPaths
            .Where(path => string.Equals(Path.GetFileName(path), memberPath,
              System.StringComparison.OrdinalIgnoreCase))
            .ToArray();
          if (matchingPaths.Length != 1) {
            error = matchingPaths.Length == 0
              ? $"Package member '{memberPath}' was not found."
              : $"Package contains multiple members named '{memberPath}'.";
            return false;
          }
          memberPath = matchingPaths[0];
        }
        return reader.TryReadText(memberPath, out contents, out error);
      }
      catch (System.Exception exception) {
        error = exception.Message;
        return false;
      }
    }

    internal static PackageAdmissionResult Validate(PackageFormat expectedFormat,
      IPackageMemberReader memberReader,
      bool preserveOptionalBookMembers = false) {
      var paths = memberReader.MemberPaths;

      // Duplicates are detected ignoring case, so "a.png" and "A.png" collide. The reason becomes
      // DuplicateManifest when the colliding path is Manifest.json in any casing.
      var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      foreach (var path in paths) {
        if (!PackageSchema.TryValidateMemberPath(path, out var pathError)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidMemberPath, pathError,
            affectedMember: path);
        }
        if (!seen.Add(path)) {
          return PackageAdmissionResult.Failed(
            string.Equals(path, "Manifest.json",
              System.StringComparison.OrdinalIgnoreCase)
                ? PackageAdmissionFailureReason.DuplicateManifest
                : PackageAdmissionFailureReason.DuplicateMember,
            $"Package contains duplicate or case-colliding member '{path}'.", path);
        }
        if (PackageSchema.IsForbiddenMemberPath(path)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.ForbiddenMember,
            $"Package contains forbidden member '{path}'.", path);
        }
      }

      // Matches "Manifest.json" as the last segment at any depth, so "Data/Manifest.json" next to
      // the root manifest gives DuplicateManifest. A single nested or differently cased manifest
      // gives InvalidManifestLocation.
      var manifestMatches = paths.Where(path =>
          string.Equals(path.Split('/').Last(), "Manifest.json",
            System.StringComparison.OrdinalIgnoreCase))
        .ToArray();
      if (manifestMatches.Length == 0) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MissingManifest,
          "Package does not contain root Manifest.json.");
      }
      if (manifestMatches.Length > 1) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.DuplicateManifest,
          "Package contains multiple root manifest entries.");
      }
      if (manifestMatches[0] != "Manifest.json") {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidManifestLocation,
          "Manifest must be named exactly 'Manifest.json' at the package root.",
          affectedMember: manifestMatches[0]);
      }

      if (
        !memberReader.TryReadText("Manifest.json", out var manifestContents,
          out var memberReadError)) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.ArchiveUnreadable, memberReadError,
          "Manifest.json");
      }
      if (
        !PackageManifestJson.TryDeserialize(manifestContents, out var manifest,
          out var deserializationError)) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MalformedManifest,
          deserializationError, "Manifest.json");
      }

      if (manifest.PackageFormat != expectedFormat) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.FormatMismatch,
          $"Manifest format '{manifest.PackageFormat}' does not match package extension '{expectedFormat}'.");
      }
      // Only schema 1 is accepted. A higher value is tagged NewerSchema and anything lower is
      // tagged UnsupportedPackageFormat, for example 2 leads to NewerSchema and 0 leads to
      // UnsupportedPackageFormat.
      if (manifest.SchemaVersion != 1) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.UnsupportedSchema,
          $"Package schema {manifest.SchemaVersion} is unsupported; expected {1}.",
          rejectionKind: manifest.SchemaVersion > 1
            ? ContentRejectionKind.NewerSchema
            : ContentRejectionKind.UnsupportedPackageFormat);
      }
      if (manifest.MinimumReaderSchemaVersion != 1) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.UnsupportedMinimumReader,
          $"Minimum reader schema {manifest.MinimumReaderSchemaVersion} is unsupported; expected {1}.",
          rejectionKind: manifest.MinimumReaderSchemaVersion > 1
            ? ContentRejectionKind.NewerSchema
            : ContentRejectionKind.UnsupportedPackageFormat);
      }

      // Each capability id must be valid and unique by exact ordinal comparison.
      var requiredCapabilities = new HashSet<string>(System.StringComparer.Ordinal);
      foreach (var capability in manifest.RequiredCapabilities) {
        if (!PackageSchema.IsValidCapabilityId(capability) || !requiredCapabilities.Add(capability)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidCapability,
            $"Required capability '{capability}' is invalid or duplicated.", capability: capability);
        }
      }
      // The list must already be in ordinal order, so ["b", "a"] fails even though each entry is
      // valid.
      if (!manifest.RequiredCapabilities.SequenceEqual(
        manifest.RequiredCapabilities.OrderBy(value => value, System.StringComparer.Ordinal))) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidCapability,
          "RequiredCapabilities must be sorted ordinally.");
      }

      // Declared paths must be unique ignoring case, may not name the manifest, and may not be
      // forbidden.
      var declaredPaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      foreach (var member in manifest.Members) {
        var error = member == null ? "Manifest contains a null member declaration." : null;
        if (member == null || !PackageSchema.TryValidateMemberPath(member.Path, out error)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidMemberPath, error,
            member?.Path);
        }
        if (string.Equals(member.Path, "Manifest.json", System.StringComparison.OrdinalIgnoreCase)
          || !declaredPaths.Add(member.Path)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.DuplicateMember,
            $"Manifest member '{member.Path}' is duplicated, case-colliding, or declares the manifest itself.",
            member.Path);
        }
        if (PackageSchema.IsForbiddenMemberPath(member.Path)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.ForbiddenMember,
            $"Manifest declares forbidden member '{member.Path}'.", member.Path);
        }
        // Optional members pass only when the caller asks to preserve them and the package is a
        // Book.
        if (member.Requirement == PackageMemberRequirement.Optional
            && (!preserveOptionalBookMembers
                || expectedFormat != PackageFormat.Book)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.OptionalMemberUnsupported,
            $"Optional member '{member.Path}' is not supported by the schema-1 reader.", member.Path);
        }
      }

      // Ordinal order sorts uppercase before lowercase, so "Z.png" must be listed before "a.png".
      var declaredOrder = manifest.Members.Select(member => member.Path).ToArray();
      if (!declaredOrder.SequenceEqual(
        declaredOrder.OrderBy(value => value, System.StringComparer.Ordinal))) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidMemberPath,
          "Manifest members must be sorted ordinally.");
      }

      // Comparisons from here on are exact, so a declared "a.png" against an archive entry "A.png"
      // reports a missing member.
      var archiveMembers = paths.Where(path => path != "Manifest.json").ToArray();
      var archiveMemberSet =
        new HashSet<string>(archiveMembers, System.StringComparer.Ordinal);
      foreach (var required in declaredOrder) {
        if (!archiveMemberSet.Contains(required)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MissingRequiredMember,
            $"Required member '{required}' is missing from the archive.", required);
        }
      }
      // Every declared path is already known to be present, and both lists are free of duplicates.
      // Equal lengths therefore mean the sets match, and the search for undeclared members is
      // needed only when the lengths differ.
      if (declaredOrder.Length != archiveMembers.Length) {
        foreach (var undeclared in archiveMembers) {
          if (!declaredOrder.Contains(undeclared, System.StringComparer.Ordinal)) {
            return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.UndeclaredMember,
              $"Archive member '{undeclared}' is not declared by the manifest.", undeclared);
          }
        }
      }

      // Every required capability must have a registered handler.
      var handlers = PackageCapabilityRegistry.GetHandlers();
      foreach (var capability in manifest.RequiredCapabilities) {
        if (handlers.All(handler => handler.CapabilityId != capability)) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.UnknownCapability,
            $"Required capability '{capability}' is not supported by this reader.", capability: capability);
        }
      }
      // Each handler decides from the archive members whether its capability is needed. A needed
      // capability that is not declared fails, and every declared one has its data checked through
      // the manifest and the reader.
      foreach (var handler in handlers) {
        var required = handler.IsRequired(archiveMembers);
        var declared = requiredCapabilities.Contains(handler.CapabilityId);
        if (required && !declared) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MissingCapability,
            $"Package members require capability '{handler.CapabilityId}', but it is not declared.",
            capability: handler.CapabilityId);
        }
        if (declared) {
          var capabilityResult = handler.Validate(manifest, memberReader);
          if (!capabilityResult.IsSuccess) {
            return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.InvalidCapabilityData,
              capabilityResult.Diagnostic, affectedMember: capabilityResult.AffectedMember,
              capability: handler.CapabilityId);
          }
        }
      }

      // Required files are matched by file name at any depth. Preset packages compare
      // case-sensitively; other formats ignore case, and formats not listed here require no
      // particular file.
      var requiredFiles = expectedFormat switch {
        PackageFormat.Book => new[] { "Book.json" },
        PackageFormat.Chapter => new[] { "Chapter.json" },
        PackageFormat.Map => new[] { "Metadata.txt" },
        PackageFormat.Spark => new[] { "Metadata.txt" },
        PackageFormat.Preset => new[] { "Metadata.txt", "PositionData.json" },
        _ => System.Array.Empty<string>(),
      };
      foreach (var requiredFile in requiredFiles) {
        if (!archiveMembers.Any(path =>
          string.Equals(Path.GetFileName(path), requiredFile, expectedFormat == PackageFormat.Preset
            ? System.StringComparison.Ordinal
            : System.StringComparison.OrdinalIgnoreCase))) {
          return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MissingRequiredMember,
            $"Package format '{expectedFormat}' requires member '{requiredFile}'.", requiredFile);
        }
      }
      // Player packages need at least one member ending in ".glb", in any casing.
      if (expectedFormat == PackageFormat.Player
          && !archiveMembers.Any(path => path.EndsWith(".glb", System.StringComparison.OrdinalIgnoreCase))) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MissingRequiredMember,
          "Player packages require a GLB actor.");
      }
      if (expectedFormat == PackageFormat.Spark
          && !archiveMembers.Any(path =>
            string.Equals(Path.GetFileName(path), "Preview.png",
              System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(path), "Preview.jpg",
              System.StringComparison.OrdinalIgnoreCase))) {
        return PackageAdmissionResult.Failed(PackageAdmissionFailureReason.MissingRequiredMember,
          "Spark packages require Preview.png or Preview.jpg.");
      }

      // A successful result carries the parsed manifest to the caller.
      return PackageAdmissionResult.Successful(manifest);
    }
  }
}
