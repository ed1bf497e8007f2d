using System;
using System.IO;
using System.Runtime.InteropServices;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Internal
{
    public static class PlatformPaths
    {
        private const string PRODUCT = "Obderex"; 
        private const string STORE   = "CAS";
        
        // Return the root path for the machine store
        public static string GetMachineStoreRoot(string product = PRODUCT, string store = STORE)
        {
            // CAS_STORE_ROOT, when set, takes the place of the platform default on every platform.
            var configuredRoot = CasConfig.GetStoreRoot();
            if (configuredRoot != null)
                return configuredRoot;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the store is shared by every user under the common application data
                // folder.
                var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                
                return Path.Combine(common, product, store);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                
                // macOS uses the per-user home directory, so the home path must resolve to an
                // absolute path before Library/Application Support is joined onto it.
                if (string.IsNullOrWhiteSpace(home) || !Path.IsPathFullyQualified(home))
                    throw new InvalidOperationException("The current user's home directory could not be resolved to an absolute path for CAS storage.");

                return Path.Combine(home, "Library", "Application Support", product, store);
            }

            // On every other platform the path is lower-cased under /var/lib; for example the
            // defaults give "/var/lib/obderex/cas".
            return Path.Combine("/var/lib", product.ToLowerInvariant(), store.ToLowerInvariant());
        }
    }
}
