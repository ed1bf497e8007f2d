/*
 * Registers, during subsystem registration, a package capability handler that decides when
 * StepPlan validation applies and then performs it. A package needs the capability when any member
 * path ends with the StepPlan suffix in any letter case. Validation then requires each such member
 * to use the exact-case suffix, be marked required, sit at the archive root with a hyphenated GUID
 * name, be readable as text, and declare a supported version. The first failing member stops
 * validation with a message that names it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Provides the standard ZIP preflight and fail-closed boot gate for required StepPlan members.
    /// </summary>
    public static class StepPlanPackageCapabilities
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Register()
        {
            PackageCapabilityRegistry.Register(new StepPlanPackageCapabilityHandler());
        }
    }

    public sealed class StepPlanPackageCapabilityHandler : IPackageCapabilityHandler
    {
        public string CapabilityId => "step-plan.v1";

        public bool IsRequired(IReadOnlyCollection<string> memberPaths)
        {
            return memberPaths.Any(IsStepPlanPath);
        }

        public PackageCapabilityValidationResult Validate(PackageManifest manifest, IPackageMemberReader memberReader)
        {
            var members = manifest.Members
                .Where(member => IsStepPlanPath(member.Path))
                .ToArray();
            if (members.Length == 0)
            {
                return PackageCapabilityValidationResult.Failed(
                    "Capability 'step-plan.v1' is declared, but the package contains no StepPlan sidecars.");
            }

            foreach (var member in members)
            {
                if (!member.Path.EndsWith(StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN, System.StringComparison.Ordinal))
                    return PackageCapabilityValidationResult.Failed($"StepPlan member '{member.Path}' must use the exact suffix '{StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN}'.", member.Path);

                if (member.Requirement != PackageMemberRequirement.Required)
                    return PackageCapabilityValidationResult.Failed($"StepPlan member '{member.Path}' must be required.", member.Path);

                // A path inside a folder fails on the slash. A root name whose GUID is wrapped in
                // braces or lacks hyphens fails the "D" format.
                if (member.Path.Contains('/') || !TryParseChapterId(member.Path, out _))
                {
                    return PackageCapabilityValidationResult.Failed(
                        $"StepPlan member '{member.Path}' must be a root '<chapterGuid>{StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN}' file.",
                        member.Path);
                }

                if (!memberReader.TryReadText(member.Path, out var json, out var error))
                    return PackageCapabilityValidationResult.Failed(error, member.Path);

                // Only the version is checked here; the full parse happens in
                // StepPlanDataHandler.PreparePlans.
                if (!StepPlanJsonSerializer.TryValidatePersistedVersion(json, out var versionError))
                    return PackageCapabilityValidationResult.Failed(
                        $"StepPlan member '{member.Path}' is invalid: {versionError}",
                        member.Path);
            }

            return PackageCapabilityValidationResult.Successful();
        }

        private static bool IsStepPlanPath(string path)
        {
            return !string.IsNullOrEmpty(path) &&
                path.EndsWith(StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseChapterId(string path, out System.Guid chapterId)
        {
            // The caller has already confirmed the suffix, so the slice below stays in range.
            var name = Path.GetFileName(path);
            return System.Guid.TryParseExact(
                name[..^StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN.Length],
                "D",
                out chapterId);
        }
    }
}
