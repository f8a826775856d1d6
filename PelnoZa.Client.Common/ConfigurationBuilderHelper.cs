/*
 * Adds a PackageConfigurationSource to a configuration builder, after a callback has set it up.
 * ConfigurePackageSource is such a callback: it copies the load state's environment configuration
 * and its required flag onto the source.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace PelnoZa.Client.Common
{
    internal static class ConfigurationBuilderHelper
    {
        // Adds the environment's settings file (see RemoteConfigProvider) as a source.
        public static IConfigurationBuilder AddPackageConfiguration(IConfigurationBuilder builder, Action<PackageConfigurationSource> configureSource)
        {
            var source = new PackageConfigurationSource();
            // The callback runs before Add, so the source is fully set before the builder builds
            // its provider from it.
            configureSource(source);
            return builder.Add(source);
        }
    }

    public partial class AppSettings
    {
        private sealed partial class ConfigurationLoadState
        {
            public void ConfigurePackageSource(PackageConfigurationSource source)
            {
                source.Configuration = EnvironmentConfiguration;
                source.Required = RequireEnvironmentApiConfiguration;
            }
        }
    }
}
