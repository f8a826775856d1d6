/*
 * Stateless file helpers: a SHA-1 digest of a file's contents, an upward search for a named
 * folder, and a download that copies a file: URI or an HTTP response body into a caller-owned
 * stream, optionally reporting progress.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoZa.Client.Common;

public static class FileUtilities
{
    /// <summary>
    /// Reads the whole file through SHA-1 and returns the 20-byte digest; the hash object and the
    /// stream are both disposed on return.
    /// </summary>
    public static byte[] HashFile(System.IO.FileInfo fileInfo)
    {
        using (var sha1 = SHA1.Create())
        {
            using (var fileStream = fileInfo.OpenRead())
                return sha1.ComputeHash(fileStream);
        }
    }

    // The folder of that name in the start folder or in the nearest folder above it; null where there is none.
    public static System.IO.DirectoryInfo FindDirectory(System.IO.DirectoryInfo start, string name)
    {
        // Walks parents up to the root, whose Parent is null; e.g. start /a/b with name x checks
        // /a/b/x, then /a/x, then /x.
        for (var directory = start; directory != null; directory = directory.Parent)
        {
            var candidate = new System.IO.DirectoryInfo(System.IO.Path.Combine(directory.FullName, name));
            if (candidate.Exists) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Writes into toStream without rewinding or closing it, so the caller owns the stream and its
    /// position; httpClient is used only for non-file URIs.
    /// </summary>
    public static async Task DownloadFileAsync(HttpClient httpClient, Uri uri, System.IO.Stream toStream, CancellationToken cancellationToken = default, Action<long, long> progressCallback = null)
    {
        if (uri == null) throw new ArgumentNullException(nameof(uri));
        if (toStream == null) throw new ArgumentNullException(nameof(toStream));

        // allow file: scheme for local file copy
        // useful when loading config from file for example
        try
        {
            // A file: URI is read straight from its local path; a missing file throws from
            // OpenRead and is not caught below.
            if (uri.IsFile)
            {
                using var fileStream = System.IO.File.OpenRead(uri.LocalPath);
                if (progressCallback == null)
                {
                    await fileStream.CopyToAsync(toStream, 1000000000, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Progress reports the running byte count against the file length, once per
                    // read.
                    long totalBytes = fileStream.Length;

                    byte[] buffer = new byte[1000000000];
                    long totalRead = 0;

                    while (true)
                    {
                        int bytesInBuffer = await fileStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                        if (bytesInBuffer > 0)
                        {
                            await toStream.WriteAsync(buffer, 0, bytesInBuffer, cancellationToken).ConfigureAwait(false);
                            totalRead += bytesInBuffer;
                            progressCallback(totalRead, totalBytes);
                        }
                        else
                        {
                            buffer = null;
                            break;
                        }
                    }
                }
                return;
            }
            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // fully buffered first.
            using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (progressCallback == null)
                {
                    await response.Content.CopyToAsync(toStream).ConfigureAwait(false);
                }
                else
                {
                    // Without a Content-Length header the callback gets -1 as the total; e.g.
                    // reads of 400 then 600 bytes report (400, -1) then (1000, -1).
                    long? totalBytes = response.Content.Headers.ContentLength;

                    using var fileStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                    byte[] buffer = new byte[1000000000];
                    long totalRead = 0;

                    while (true)
                    {
                        int bytesInBuffer = await fileStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                        if (bytesInBuffer > 0)
                        {
                            await toStream.WriteAsync(buffer.AsMemory(0, bytesInBuffer), cancellationToken).ConfigureAwait(false);
                            totalRead += bytesInBuffer;
                            progressCallback(totalRead, totalBytes.GetValueOrDefault(-1));
                        }
                        else
                        {
                            buffer = null;
                            break;
                        }
                    }
                }
                return;
            }
            // Any status other than 200, including other 2xx codes, ends in a plain Exception
            // naming the status and URI.
            throw new Exception($"{nameof(DownloadFileAsync)} error code [{response.StatusCode}] on url {uri}");
        }
        catch (HttpRequestException e)
        {
            // An HttpRequestException wrapping ObjectDisposedException is swallowed, so the task
            // completes normally although the copy may be partial; any other HttpRequestException
            // is rethrown.
            if (e.InnerException is ObjectDisposedException)
            {
                // ignore
            }
            else
            {
                throw;
            }
        }
    }
}
