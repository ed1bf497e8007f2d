/*
 * Describes the result of loading a book package: either a complete candidate Book or a rejection
 * that carries an outcome and a failure record. BookContentException lets loading code throw a
 * failure that already holds its outcome and a BookLoadFailure with a fixed user message. These
 * are the same two values that Rejected takes.
 */
using System;
using ValdeDor.Common.Assets.Types.Books;

namespace ValdeDor.Common.Assets.Packages
{
    internal sealed class BookContentException : Exception
    {
        internal BookLoadOutcome Outcome { get; }
        internal BookLoadFailure Failure { get; }

        /// <summary>
        /// The diagnostic becomes both the exception message and the failure's developer
        /// diagnostic. The outcome defaults to Failed when not given.
        /// </summary>
        internal BookContentException(string reason, string diagnostic, string member = null,
            BookLoadOutcome outcome = BookLoadOutcome.Failed)
            : base(diagnostic)
        {
            Outcome = outcome;
            Failure = new BookLoadFailure(reason, diagnostic,
                "The content could not be loaded completely. Your current book has not been replaced.", member);
        }
    }

    public sealed class BookLoadFailure
    {
        public string ReasonCode { get; }
        public string DeveloperDiagnostic { get; }
        public string UserMessage { get; }
        public string AffectedMember { get; }

        public BookLoadFailure(string reasonCode, string diagnostic, string userMessage, string member = null)
        {
            ReasonCode = reasonCode;
            DeveloperDiagnostic = diagnostic;
            UserMessage = userMessage;
            AffectedMember = member;
        }
    }

    /// <summary>
    /// The constructor is private, so results come only from Complete, which has no failure, or
    /// from Rejected, which has no candidate.
    /// </summary>
    public sealed class BookPackageLoadResult
    {
        public BookLoadOutcome Outcome { get; }
        public Book Candidate { get; }
        /// <summary>
        /// Null for a rejected result, because it reads through the null Candidate.
        /// </summary>
        public BookPackageEnvelope PackageEnvelope => Candidate?.PackageEnvelope;
        public BookLoadFailure Failure { get; }

        private BookPackageLoadResult(BookLoadOutcome outcome, Book candidate, BookLoadFailure failure)
        {
            Outcome = outcome;
            Candidate = candidate;
            Failure = failure;
        }

        internal static BookPackageLoadResult Complete(Book book) =>
            new BookPackageLoadResult(BookLoadOutcome.Complete, book, null);
        public static BookPackageLoadResult Rejected(BookLoadOutcome outcome, BookLoadFailure failure) =>
            new BookPackageLoadResult(outcome, null, failure);
    }
}
