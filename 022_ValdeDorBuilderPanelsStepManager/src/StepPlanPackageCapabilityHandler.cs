/*
 * Implements the "step-plan.v1" package capability for step plan sidecars. The capability becomes
 * required when any member path ends with ".StepPlan.json", ignoring case. Validate then checks
 * each such member: exact-case suffix, Required requirement, a root-level name holding a
 * dash-formatted chapter Guid, readable text, and a persisted version that StepPlanSerializer
 * accepts. It stops at the first failure and reports that member's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Assets.Packages;

namespace ValdeDor.Builder.Panels.StepManager
{
    internal sealed class StepPlanPackageCapabilityHandler : IPackageCapabilityHandler
    {
        public string CapabilityId => "step-plan.v1";

        public bool IsRequired(IReadOnlyCollection<string> memberPaths)
        {
            // Detection ignores case but Validate demands the exact suffix, so a member named
            // "x.stepplan.json" makes the capability required and then fails validation.
            return memberPaths.Any(IsStepPlanPath);
        }

        public PackageCapabilityValidationResult Validate(
            PackageManifest manifest,
            IPackageMemberReader memberReader)
        {
            PackageMemberDeclaration[] stepPlanMembers = manifest.Members
                .Where(member => IsStepPlanPath(member.Path))
                .ToArray();

            if (stepPlanMembers.Length == 0)
            {
                return PackageCapabilityValidationResult.Failed(
                    "Capability 'step-plan.v1' is declared, but the package contains no StepPlan sidecars.");
            }

            string json = null;
            string error = null;

            foreach (PackageMemberDeclaration member in stepPlanMembers)
            {
                if (!member.Path.EndsWith(
                        StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN,
                        StringComparison.Ordinal))
                {
                    return PackageCapabilityValidationResult.Failed(
                        $"StepPlan member '{member.Path}' must use the exact suffix '.StepPlan.json'.",
                        member.Path);
                }

                if (member.Requirement != PackageMemberRequirement.Required)
                {
                    return PackageCapabilityValidationResult.Failed(
                        $"StepPlan member '{member.Path}' must be required.",
                        member.Path);
                }

                // A '/' marks a subfolder, which is rejected. The name check runs only after the
                // suffix check passed, so the Substring in TryParseChapterId can't go negative.
                if (member.Path.Contains('/')
                    || !TryParseChapterId(member.Path, out _))
                {
                    return PackageCapabilityValidationResult.Failed(
                        $"StepPlan member '{member.Path}' must be a root '<chapterGuid>.StepPlan.json' file.",
                        member.Path);
                }

                // The read text is reused in each pass and only checked for its persisted version
                // here, not parsed as a full plan.
                if (!memberReader.TryReadText(member.Path, out json, out error))
                {
                    return PackageCapabilityValidationResult.Failed(error, member.Path);
                }

                if (!StepPlanSerializer.TryValidatePersistedVersion(
                        json,
                        out string documentError))
                {
                    return PackageCapabilityValidationResult.Failed(
                        $"StepPlan member '{member.Path}' is invalid: {documentError}",
                        member.Path);
                }
            }

            return PackageCapabilityValidationResult.Successful();
        }

        private static bool IsStepPlanPath(string path)
        {
            return !string.IsNullOrEmpty(path)
                && path.EndsWith(
                    StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN,
                    StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseChapterId(string path, out System.Guid chapterId)
        {
            string fileName = Path.GetFileName(path);
            string guidText = fileName.Substring(
                0,
                fileName.Length - StepPlanDataHandler.FILE_SUFFIX_STEP_PLAN.Length);
            // The "D" format accepts only 32 hex digits split by hyphens (8-4-4-4-12), so Guids
            // written with braces or without hyphens are rejected.
            return System.Guid.TryParseExact(guidText, "D", out chapterId);
        }
    }
}
