/*
 * Load reads the file location from the source's configuration and downloads the file into memory.
 * It parses the file as JSON and flattens it into Data with case-insensitive keys. Any failure is
 * rethrown only when the source is required; otherwise Data stays as it was.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using PelnoZa.Client.Common;

/// <summary>
/// Loads the environment's settings file that the app-settings-file argument names, file: or http:, as JSON.
/// </summary>
sealed class RemoteConfigProvider : ConfigurationProvider
{
    public const string AppSettingsFileKey = "APPSETTINGS_FILE";

    /// <summary>
    /// One client is shared by every provider instance.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();
    private readonly PackageConfigurationSource source;

    public RemoteConfigProvider(PackageConfigurationSource source)
    {
        this.source = source;
    }

    public override void Load()
    {
        var location = source.Configuration?[AppSettingsFileKey];
        if (string.IsNullOrEmpty(location))
        {
            // With no location, Data is left unchanged and no error is raised, even if the source
            // is required.
            return;
        }

        try
        {
            using var stream = new MemoryStream();
            // Load is synchronous, so the download blocks. A location that is not an absolute URI
            // throws in new Uri, and that error is handled like any other load failure.
            FileUtilities.DownloadFileAsync(httpClient, new Uri(location), stream).GetAwaiter().GetResult();
            // The stream was left at its end after writing; rewinding it lets the JSON reader see
            // the content.
            stream.Position = 0;
            // Section entries, such as "A" for "A:B", have null values and are dropped.
            Data = new ConfigurationBuilder().AddJsonStream(stream).Build().AsEnumerable()
                .Where(pair => pair.Value != null)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            if (source.Required)
            {
                throw new ConfigurationErrorsException($"The settings file {location} could not be loaded.", e);
            }
        }
    }
}
