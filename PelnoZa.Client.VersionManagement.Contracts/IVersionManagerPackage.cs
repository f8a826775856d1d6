/*
 * Defines one asynchronous operation that takes argument strings and a string-reporting callback,
 * and yields a boolean.
 */
using System;
using System.Threading.Tasks;

namespace PelnoZa.Client.VersionManagement.Contracts
{
    public interface IVersionManagerPackage
    {
        Task<bool> CheckForClientUpdateAsync(string[] args, Action<string> updateStatus);
    }
}
