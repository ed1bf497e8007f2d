using System;
using System.IO;

namespace Bonfire.CAS.Core;

internal static class CasConfig
{
    /// <summary>
    /// The environment variable name equals the constant's own name.
    /// </summary>
    internal const string CAS_STORE_SOFT_CAP_BYTES = nameof(CAS_STORE_SOFT_CAP_BYTES);

    /// <summary>
    /// Replaces the machine store root when set, for runs and tests that cannot write to the
    /// platform default. The environment variable name equals the constant's own name.
    /// </summary>
    internal const string CAS_STORE_ROOT = nameof(CAS_STORE_ROOT);

    private static bool _initialized;
    
    private static long? _storeSoftCapBytes;
    
    /// <summary>
    /// The value is read once and cached, so later changes to the environment are ignored; there is
    /// no locking, so two threads may both read it on first use.
    /// </summary>
    internal static long? GetStoreSoftCapBytes()
    {
        if (_initialized)
            return _storeSoftCapBytes;

        var rawValue = Environment.GetEnvironmentVariable(CAS_STORE_SOFT_CAP_BYTES);
        
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            _storeSoftCapBytes = null;
            _initialized = true;
            
            return null;
        }

        // Values that fail to parse or are zero or less turn the cap off; for example "0" or
        // "10MB" both give null.
        if (!long.TryParse(rawValue, out var parsed) || parsed <= 0)
        {
            _storeSoftCapBytes = null;
            _initialized = true;
            
            return null;
        }

        _storeSoftCapBytes = parsed;
        _initialized = true;
        
        return _storeSoftCapBytes;
    }

    /// <summary>
    /// A blank value gives null, so the platform default is used; a relative path is made absolute
    /// against the current directory.
    /// </summary>
    internal static string GetStoreRoot()
    {
        var rawValue = Environment.GetEnvironmentVariable(CAS_STORE_ROOT);

        return string.IsNullOrWhiteSpace(rawValue) ? null : Path.GetFullPath(rawValue);
    }
}
