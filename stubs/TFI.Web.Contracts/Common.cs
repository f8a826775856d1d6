// Stand-in for TFI.Web.Contracts, the web API's request and response types, which no registry serves
// (see README.md, "Replacements in stubs/"). Only the members that the client and the stand-in server use.
using System;
using System.Text;
using ServiceStack;

namespace TFI.Web.Contracts.Common
{
    public class User
    {
        public string userId { get; set; }
        public string bearerToken { get; set; }
    }

    /// <summary>
    /// Asks the web API for the remote log tables of one client run.
    /// </summary>
    public class ClientLoggingParamsRequest : IReturn<ClientLoggingParamsResponse>
    {
        public Guid InstallationId { get; set; }
        public Guid ClientLogId { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public string ApplicationVersion { get; set; }
    }

    /// <summary>
    /// The storage connection and table names, sent encoded (Base64 in this stand-in) until <see cref="Decrypt"/>.
    /// </summary>
    public class ClientLoggingParamsResponse
    {
        public string ConnectionString { get; set; }
        public string AppLogsStorageTableName { get; set; }
        public string ErrorLogsStorageTableName { get; set; }

        public void Encrypt() => Transform(value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));

        public void Decrypt() => Transform(value => Encoding.UTF8.GetString(Convert.FromBase64String(value)));

        private void Transform(Func<string, string> transform)
        {
            ConnectionString = transform(ConnectionString);
            AppLogsStorageTableName = transform(AppLogsStorageTableName);
            ErrorLogsStorageTableName = transform(ErrorLogsStorageTableName);
        }
    }
}
