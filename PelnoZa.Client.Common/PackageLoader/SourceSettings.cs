/*
 * Builds the NuGet package source list. The constructor loads the default NuGet settings for a
 * root folder, briefly wraps them in a settings-backed provider, then replaces that provider with
 * an in-memory list of default sources. AppendCustomSources and SetSourceUrls each swap in a fresh
 * in-memory provider, so a caller holding an earlier NugetSourceProvider keeps the old list. The
 * nested provider keeps sources only in memory, so its saves and removals never reach a
 * configuration file.
 */
using NuGet.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelnoZa.Client.Common.PackageLoader
{
    public class SourceSettings : ISourceSettings
    {
        /// <summary>
        /// Loaded once in the constructor. The final source provider does not read from it.
        /// </summary>
        private ISettings mainSettings;

        /// <summary>
        /// rootDir goes to NuGet's default settings loader. debugPackagesDirectory may be null or
        /// missing, and then it adds no source.
        /// </summary>
        public SourceSettings(string rootDir, DirectoryInfo debugPackagesDirectory)
        {
            this.SetNuGetSettings(Settings.LoadDefaultSettings(rootDir));
            // SetDefaultSources overwrites this settings-backed provider on the next line, so
            // sources configured in NuGet settings files are not part of the resulting list.
            this.NugetSourceProvider = new PackageSourceProvider(NuGetSettings);
            SetDefaultSources(debugPackagesDirectory);
        }
        public ISettings NuGetSettings
        {
            get
            {
                return this.mainSettings;
            }
        }

        private void SetNuGetSettings(ISettings mainSettings) => this.mainSettings = mainSettings;

        public IPackageSourceProvider NugetSourceProvider { get; private set; }

        /// <summary>
        /// Sources are added in this order: the debug packages folder if it exists, then the
        /// application's own feed, then the public nuget.org feed unless the environment is
        /// on-premise.
        /// </summary>
        private void SetDefaultSources(DirectoryInfo debugPackagesDirectory)
        {
            var defaultSources = new List<string> { };
            if (debugPackagesDirectory != null)
            {
                if (debugPackagesDirectory.Exists)
                {
                    defaultSources.Add(debugPackagesDirectory.FullName);
                }
            }
            defaultSources.Add(AppSettings.PelnoZaNugetPackageUrl);

            if (AppSettings.IsOnPremiseEnvironment)
            {
                // The variable is set for the whole process, so other code in it can read the flag
                // and child processes started later inherit it.
                Environment.SetEnvironmentVariable("isOnPremiseEnvironment", "true");
            }
            else
            {
                defaultSources.Add("https://api.nuget.org/v3/index.json");
            }

            this.SetSourceUrls(defaultSources.ToArray());
        }

        /// <summary>
        /// Custom sources are appended after whatever the current provider lists. Calling this
        /// twice with the same URL lists it twice, because nothing checks for duplicates.
        /// </summary>
        public void AppendCustomSources(string[] sourceUrls)
        {
            var storeSources = this.NugetSourceProvider.LoadPackageSources();
            this.NugetSourceProvider = new InMemoryPackageSourceProvider(storeSources.Concat(sourceUrls.Select(sourceUrl => new PackageSource(sourceUrl))));
        }

        /// <summary>
        /// Clears existing sources and sets <paramref name="sourceUrls"/> as the default sources.
        /// </summary>
        /// <param name="sourceUrls">The source URLs.</param>
        internal void SetSourceUrls(string[] sourceUrls)
        {
            // Each URL becomes a PackageSource whose name is the URL itself, since no separate
            // name is given.
            this.NugetSourceProvider = new InMemoryPackageSourceProvider(sourceUrls.Select(sourceUrl => new PackageSource(sourceUrl)));
        }
        /// <summary>
        /// List-backed IPackageSourceProvider that lives only as long as the instance. Lookups
        /// match Name or Source exactly, and operations it cannot support throw
        /// NotSupportedException.
        /// </summary>
        private sealed class InMemoryPackageSourceProvider : IPackageSourceProvider
        {
            private readonly List<PackageSource> packageSources;
            private EventHandler _packageSourcesChanged;

            public InMemoryPackageSourceProvider(IEnumerable<PackageSource> sources)
            {
                // The sequence is copied into a new list, so later changes to the caller's
                // collection are not seen, but the PackageSource objects are shared.
                this.packageSources = sources.ToList();
            }

            public string ActivePackageSourceName
            {
                // The last source in the list counts as the active one. After AppendCustomSources,
                // that is the most recently appended custom source.
                get { return this.packageSources.LastOrDefault().Name; }
            }

            public string DefaultPushSource
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Handlers are combined in a compare-and-swap loop. If another thread changes the
            /// delegate between the read and the swap, CompareExchange returns the newer value and
            /// the combine is retried, so no subscription is lost.
            /// </summary>
            public event EventHandler PackageSourcesChanged
            {
                add
                {
                    EventHandler prev;
                    EventHandler current = _packageSourcesChanged;
                    do
                    {
                        prev = current;
                        EventHandler newValue = (EventHandler)Delegate.Combine(prev, value);
                        current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref _packageSourcesChanged, newValue, prev);
                    } while (current != prev);
                }

                remove
                {
                    EventHandler prev;
                    EventHandler current = _packageSourcesChanged;
                    do
                    {
                        prev = current;
                        EventHandler newValue = (EventHandler)Delegate.Remove(prev, value);
                        current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref _packageSourcesChanged, newValue, prev);
                    } while (current != prev);
                }
            }

            public PackageSource GetPackageSourceByName(string name)
            {
                return this.packageSources.FirstOrDefault(s => s.Name == name);
            }

            public PackageSource GetPackageSourceBySource(string source)
            {
                return this.packageSources.FirstOrDefault(s => s.Source == source);
            }

            /// <summary>
            /// An unknown name reports disabled rather than throwing.
            /// </summary>
            public bool IsPackageSourceEnabled(string name)
            {
                var source = this.GetPackageSourceByName(name);
                if (source == null)
                {
                    return false;
                }

                return source.IsEnabled;
            }

            public IEnumerable<PackageSource> LoadPackageSources()
            {
                return this.packageSources;
            }

            public void AddPackageSource(PackageSource source)
            {
                this.packageSources.Add(source);
            }

            public void DisablePackageSource(string name)
            {
                var source = this.GetPackageSourceByName(name);
                if (source != null)
                {
                    // Changes the shared PackageSource object itself, so any other holder of that
                    // instance sees the change.
                    source.IsEnabled = false;
                }
            }

            public void EnablePackageSource(string name)
            {
                PackageSource source = this.GetPackageSourceByName(name);
                if (source != null)
                {
                    source.IsEnabled = true;
                }
            }

            public void RemovePackageSource(string name)
            {
                PackageSource source = this.GetPackageSourceByName(name);
                if (source != null)
                {
                    this.packageSources.Remove(source);
                }
            }

            /// <summary>
            /// Adds rather than replaces, so saving an existing source lists it twice, and the copy
            /// becomes the last, active entry.
            /// </summary>
            public void SaveActivePackageSource(PackageSource source)
            {
                this.packageSources.Add(source);
            }

            public void SavePackageSources(IEnumerable<PackageSource> sources)
            {
                // The sources are copied before Clear, so passing this provider's own list, as
                // LoadPackageSources returns it, does not leave it empty.
                var savedSources = sources.ToList();
                this.packageSources.Clear();
                this.packageSources.AddRange(savedSources);
            }

            public void UpdatePackageSource(
                PackageSource source,
                bool updateCredentials,
                bool updateEnabled)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Audit sources are the same live list as the ordinary sources.
            /// </summary>
            public IReadOnlyList<PackageSource> LoadAuditSources()
            {
                return this.packageSources;
            }

            public void SaveAuditSources(IEnumerable<PackageSource> sources)
            {
                throw new NotSupportedException();
            }
        }
    }
}
