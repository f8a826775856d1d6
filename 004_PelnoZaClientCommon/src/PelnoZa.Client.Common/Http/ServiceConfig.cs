using Microsoft.Extensions.Configuration;
using Serilog; 

namespace PelnoZa.Client.Common.Http;

/// <summary>
/// Contains and loads from config the properties necessary for the RestApi class's JsonServiceClient to connect to the web services.
/// </summary>
public class ServiceConfig
{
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
