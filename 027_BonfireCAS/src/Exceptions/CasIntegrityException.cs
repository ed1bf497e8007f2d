/*
 * Signals a failed CAS integrity check and can carry the blob's URI and a reason code. Blank
 * messages fall back to a fixed default text.
 */
using System;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Exceptions;

/// <summary>
/// Exception thrown when CAS integrity verification fails.
/// </summary>
[Serializable]
public sealed class CasIntegrityException : Exception
{
    private const string DEFAULT_MESSAGE = "CAS integrity verification failed.";

    public enum CasIntegrityErrorCode
    {
        Unknown,
        HashMismatch,
        TruncatedContent,
        UnsupportedAlgorithm
    }

    public CasIntegrityException() : base(DEFAULT_MESSAGE) { }
    
    /// <summary>
    /// A null, empty or whitespace-only message is replaced by DEFAULT_MESSAGE.
    /// </summary>
    public CasIntegrityException(string? message) : base(string.IsNullOrWhiteSpace(message) ? DEFAULT_MESSAGE : message) { }
    
    public CasIntegrityException(string? message, Exception? innerException) : base(string.IsNullOrWhiteSpace(message) ? DEFAULT_MESSAGE : message, innerException) { }

    public CasIntegrityException(CasUri uri) : base($"CAS integrity verification failed for '{uri}'.")
    { 
        Uri = uri;
    }
    
    public CasIntegrityException(CasUri uri, Exception? innerException) : base($"CAS integrity verification failed for '{uri}'.", innerException)
    {
        Uri = uri;
    }

    /// <summary>
    /// The message ends with the code's name, for example "...failed for '&lt;uri&gt;':
    /// HashMismatch."
    /// </summary>
    public CasIntegrityException(CasUri uri, CasIntegrityErrorCode errorCode) : base($"CAS integrity verification failed for '{uri}': {errorCode}.")
    {
        Uri = uri;
        ErrorCode = errorCode;
    }
    
    /// <summary>
    /// Null when the exception was built by one of the constructors that take only a message.
    /// </summary>
    public CasUri? Uri { get; }
    /// <summary>
    /// Set by the constructor that takes an error code; the other constructors leave it Unknown.
    /// </summary>
    public CasIntegrityErrorCode ErrorCode { get; private set; }
}
