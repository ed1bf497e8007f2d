// Stand-in for the TallaVan Apex platform SDK (namespaces TallaVan.Apex and TallaVan.Apex.XAPI): the data
// the SDK hands to its callbacks, as the project reads it. ApexSystem.cs holds the calls.
using System.Collections.Generic;

namespace TallaVan.Apex
{
    /// <summary>The signed-in user: <see cref="ApexSystem.CurrentUser"/>.</summary>
    public class LoginResponseContent
    {
        public string First { get; set; }
        public string Last { get; set; }
        public string Token { get; set; }
        public int OrgId { get; set; }
    }

    /// <summary>What the platform answers to a login or a module access check.</summary>
    public class ActiveUserInformation
    {
        public LoginResponseContent User { get; set; }
        public bool HasModuleAccess { get; set; }
    }

    /// <summary>Why a platform call failed; the fields are the server's, or filled in when there was no answer.</summary>
    public class FailureResponse
    {
        public string HttpCode { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
    }

    public class LogSubmissionRequest
    {
        public string AuthToken { get; set; }
        public Dictionary<string, string> FormFields { get; set; }
        public byte[] FileData { get; set; }
        public string FileName { get; set; }
    }

    public class LogSubmissionResponse
    {
        /// <summary>Where the server stored the uploaded log.</summary>
        public string Location { get; set; }
    }
}

namespace TallaVan.Apex.XAPI
{
    public class JoinSessionResponse
    {
        public int SessionId { get; set; }
    }

    /// <summary>The report sent when a session ends.</summary>
    public class SessionData
    {
        public bool Complete { get; set; }
        /// <summary>Seconds spent in the session.</summary>
        public int Duration { get; set; }
    }
}
