/*
 * Reads the API key and the Cloudflare Access client id and secret from AppSettings.Configuration
 * once, at construction; RestApi sends them as request headers.
 */
using Microsoft.Extensions.Configuration;
using Serilog; 

namespace PelnoZa.Client.Common.Http;

/// <summary>
/// Contains and loads from config the properties necessary for the RestApi class's JsonServiceClient to connect to the web services.
/// </summary>
public class ServiceConfig
{
    public ServiceConfig()
    {
        // A missing key gives null rather than an error, and the setters are private, so values
        // never change after construction.
        ApiKey = AppSettings.Configuration.GetValue<string>("API_KEY");
        CloudflareAccessClientId = AppSettings.Configuration.GetValue<string>("CLOUDFLARE_ACCESS_CLIENT_ID");
        CloudflareAccessClientSecret = AppSettings.Configuration.GetValue<string>("CLOUDFLARE_ACCESS_CLIENT_SECRET");
    }

    private string _apiKey;
    public string ApiKey
    {
        get => _apiKey;
        private set => _apiKey = value;
    }

    private string _CloudflareAccessClientId;
    public string CloudflareAccessClientId
    {
        get => _CloudflareAccessClientId;
        private set => _CloudflareAccessClientId = value;
    }

    private string _CloudflareAccessClientSecret;
    public string CloudflareAccessClientSecret
    {
        get => _CloudflareAccessClientSecret;
        private set => _CloudflareAccessClientSecret = value;
    }
}
