/*
 * Holds process-wide web-service state under synchlock: one lazily built ServiceStack
 * JsonServiceClient carrying the API key and, outside production, Cloudflare Access headers, plus
 * the signed-in user. Setting CurrentUser to null logs out through the client and drops it, so the
 * next read of client builds a fresh one. UserChanged fires after the lock is released, and only
 * when the user identity changes.
 */
using ServiceStack; 
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;

using TFI.Web.Contracts.Common;

namespace PelnoZa.Client.Common.Http;

public class RestApi
{
    private static readonly ILogger logger = SELBEVELExecutionContext.loggerFactory.CreateLogger(nameof(RestApi));

    /// <summary>
    /// The version comes from the entry assembly, so it reflects the host application rather than
    /// this library.
    /// </summary>
    private static readonly string userAgent = $"PelnoZaClient/{Assembly.GetEntryAssembly().GetName().Version}" +
                                               $" (+https://client-info.example)";

    private static readonly object synchlock = new object();
    private static User _currentUser = null;
    private static ServiceConfig serviceConfig;
    public static string LMSAccessToken;

    private static JsonServiceClient defaultJsonServiceClient;
    private static JsonServiceClient _client;

    public static JsonServiceClient client
    {
        get
        {
            using (TimedLock.Lock(synchlock))
            {
                if (_client == null)
                {
                    // This second client is built once and is not cleared on logout, unlike
                    // _client.
                    if (defaultJsonServiceClient == null)
                    {
                        logger.LogDebug($"Default JSON Service Client is null, creating acceptor client.");
                        defaultJsonServiceClient = new JsonServiceClient($"{AppSettings.BaseEndpointUrl}/v2/api")
                        {
                            Timeout = new TimeSpan(0, 2, 0),
                            UserAgent = userAgent
                        };
                    }

                    logger.LogDebug($"No cached JSON service client exists, creating one.");
                    _client = new JsonServiceClient($"{AppSettings.BaseEndpointUrl}/v2/api")
                    {
                        Timeout = new TimeSpan(0, 2, 0),
                        UserAgent = userAgent,
                        OnAuthenticationRequired = () =>
                        {
                            lock (synchlock) // Need to get the current user again inside the lock.
                            {
                                CurrentUser = null; // triggers the event to let the app know things have changed.
                            }
                        }
                    };

                    // ServiceConfig is read once and reused for every rebuilt client, so
                    // configuration changes after that are not picked up.
                    if (serviceConfig == null)
                        serviceConfig = new ServiceConfig();
                    _client.Headers.Set("X-API-Key", serviceConfig.ApiKey);
                    if (!AppSettings.IsProdEnvironment)
                    {
                        //Set via ServiceConfig object - reads in appsettings.json
                        _client.Headers.Set("CF-Access-Client-Id", serviceConfig.CloudflareAccessClientId);
                        _client.Headers.Set("CF-Access-Client-Secret", serviceConfig.CloudflareAccessClientSecret);
                    }
                }

                return _client;
            }
        }
    }

    public static event EventHandler<ServiceValueUpdatedEventArgs<User>> UserChanged;

    public static User CurrentUser
    {
        get
        {
            using (TimedLock.Lock(synchlock))
            {
                return _currentUser;
            }
        }
        set
        {
            // dirty flag to determine if the value was changed before raising the event.
            bool valueChanged = false;
            User oldUser;
            using (TimedLock.Lock(synchlock))
            {
                oldUser = _currentUser;
                if (value != _currentUser)
                {
                    logger.LogInformation($"Setting User from uid: {_currentUser?.userId} to: {value?.userId}");

                    _currentUser = value;
                    // A different object with the same userId still replaces the user and bearer
                    // token but raises no event; a switch to or from null always counts.
                    valueChanged = oldUser == null || _currentUser == null || _currentUser.userId != oldUser.userId;

                    AppSettings.UserBearerToken = _currentUser?.bearerToken;
                }

                // Runs on every null assignment, even when no user was set, so logout is sent and
                // the client discarded each time.
                if (value == null)
                {
                    var request = new Authenticate { provider = "logout" };
                    client.Api(request);

                    _client = null; // destroy the cached authenticated web service client.

                    AppSettings.UserBearerToken = null;
                }
            }

            if (valueChanged)
            {
                // Invoked outside the lock with a null sender; the new value is re-read through
                // CurrentUser.
                UserChanged?.Invoke(null, new ServiceValueUpdatedEventArgs<User>(oldUser, CurrentUser));
            }
        }
    }
}
