/*
 * An xUnit class fixture that runs stubs/WebApi with dotnet as a child process, and kills that
 * process tree on Dispose. The constructor loads the test configuration and passes the base URL,
 * API key and Cloudflare Access values as the server's settings. It queues every output line and
 * blocks until the splash image answers. Both the constructor and Printed poll through Wait, which
 * tries a condition every 100 ms for up to ten seconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace PelnoZa.Client.Common.Tests;

/// <summary>
/// Starts the web API stand-in (stubs/WebApi) at BASE_ENDPOINT_URL, with the keys of the test settings.
/// </summary>
public sealed class WebApiServer : IDisposable
{
    private readonly Process process;
    private readonly ConcurrentQueue<string> output = new();

    public WebApiServer()
    {
        TestEnvironment.LoadConfiguration();
        var settings = AppSettings.Configuration;
        process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet")
            {
                ArgumentList =
                {
                    TestEnvironment.Metadata("WebApi"), "--urls", AppSettings.BaseEndpointUrl, "--ApiKey", settings["API_KEY"]!,
                    "--CloudflareAccessClientId", settings["CLOUDFLARE_ACCESS_CLIENT_ID"]!,
                    "--CloudflareAccessClientSecret", settings["CLOUDFLARE_ACCESS_CLIENT_SECRET"]!,
                },
                WorkingDirectory = Path.GetDirectoryName(TestEnvironment.Metadata("WebApi")),
                RedirectStandardOutput = true,
            },
        };
        // A null line arrives when the stream closes; it is stored as an empty string so the queue
        // holds no nulls.
        process.OutputDataReceived += (_, e) => output.Enqueue(e.Data ?? string.Empty);
        process.Start();
        // OutputDataReceived is raised only after BeginOutputReadLine, which must follow Start.
        process.BeginOutputReadLine();

        using var httpClient = new HttpClient();
        // The splash route checks no keys, so success only means that the server is listening; the
        // result of Wait is not checked.
        Wait(() => httpClient.GetAsync(AppSettings.BaseEndpointUrl + "/images/splash.png").Result.IsSuccessStatusCode);
    }

    /// <summary>
    /// Whether the server printed a line that contains the text, within ten seconds.
    /// </summary>
    public bool Printed(string text) => Wait(() => output.Any(line => line.Contains(text)));

    private static bool Wait(Func<bool> condition)
    {
        // The Sleep in the loop header runs after each failed check.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            try
            {
                // A refused connection reaches here wrapped in an AggregateException by .Result,
                // and counts as not ready yet.
                if (condition()) return true;
            }
            catch (AggregateException)
            {
                // not listening yet
            }
        }
        // Ten seconds passed without the condition holding.
        return false;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, so the server that the dotnet host started stops
        // too.
        process.Kill(true);
        process.Dispose();
    }
}
