using System.Collections.Generic;
using System.Linq;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// A feature a package may need from its reader, such as step plans, declared in the manifest
    /// under CapabilityId.
    /// </summary>
    public interface IPackageCapabilityHandler
    {
        string CapabilityId { get; }

        /// <summary>
        /// True when the archive holds content that needs this capability declared.
        /// </summary>
        bool IsRequired(IReadOnlyCollection<string> memberPaths);

        PackageCapabilityValidationResult Validate(PackageManifest manifest, IPackageMemberReader memberReader);
    }

    public sealed class PackageCapabilityValidationResult
    {
        public bool IsSuccess { get; }
        public string Diagnostic { get; }
        public string AffectedMember { get; }

        private PackageCapabilityValidationResult(bool isSuccess, string diagnostic, string affectedMember)
        {
            IsSuccess = isSuccess;
            Diagnostic = diagnostic ?? string.Empty;
            AffectedMember = affectedMember;
        }

        public static PackageCapabilityValidationResult Successful() =>
            new PackageCapabilityValidationResult(true, string.Empty, null);

        public static PackageCapabilityValidationResult Failed(string diagnostic, string affectedMember = null) =>
            new PackageCapabilityValidationResult(false, diagnostic, affectedMember);
    }

    /// <summary>
    /// The capabilities this reader supports. One handler per id: registering an id again
    /// replaces the earlier handler, so repeated registration at start-up is harmless.
    /// </summary>
    public static class PackageCapabilityRegistry
    {
        private static readonly object _lock = new object();
        private static readonly List<IPackageCapabilityHandler> _handlers = new List<IPackageCapabilityHandler>();

        public static void Register(IPackageCapabilityHandler handler)
        {
            if (handler == null) throw new System.ArgumentNullException(nameof(handler));
            lock (_lock)
            {
                _handlers.RemoveAll(existing => existing.CapabilityId == handler.CapabilityId);
                _handlers.Add(handler);
            }
        }

        /// <summary>
        /// A snapshot, ordered by id, so the checks run in the same order on every call.
        /// </summary>
        public static IReadOnlyList<IPackageCapabilityHandler> GetHandlers()
        {
            lock (_lock)
            {
                return _handlers.OrderBy(handler => handler.CapabilityId, System.StringComparer.Ordinal).ToArray();
            }
        }
    }
}
