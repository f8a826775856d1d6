using Microsoft.Extensions.Configuration;

sealed class PackageConfigurationSource : IConfigurationSource
{
    private string mode;
    private bool isCs2;

    // The configuration that names the settings file, and whether failing to load it is an error.
    public IConfiguration Configuration { get; set; }
    public bool Required { get; set; }

    /// <summary>
    /// Each call creates a new provider and passes it this source itself, not copies of
    /// Configuration and Required.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new RemoteConfigProvider(this);
    }
}
