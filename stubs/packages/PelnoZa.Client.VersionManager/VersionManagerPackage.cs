// Stand-in for the version manager package that the real package feed serves (see README.md, "Replacements in stubs/").
// The client may start unless an argument MinimumClientVersion=x.y asks for a newer version than the running program's.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PelnoZa.Client.VersionManagement.Contracts;

namespace PelnoZa.Client.VersionManager
{
    public sealed class VersionManagerPackage : IVersionManagerPackage
    {
        public const string MinimumVersionArgument = "MinimumClientVersion=";

        public Task<bool> CheckForClientUpdateAsync(string[] args, Action<string> updateStatus)
        {
            var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version();
            updateStatus?.Invoke($"Checking client version {current}...");

            var argument = args.FirstOrDefault(a => a.StartsWith(MinimumVersionArgument, StringComparison.OrdinalIgnoreCase));
            if (argument != null && Version.TryParse(argument.Substring(MinimumVersionArgument.Length), out var minimum) && current < minimum)
            {
                updateStatus?.Invoke($"Client version {current} is older than the required {minimum}.");
                return Task.FromResult(false);
            }

            updateStatus?.Invoke($"Client version {current} is up to date.");
            return Task.FromResult(true);
        }
    }
}
