using System.Security.Cryptography;

namespace PelnoZa.Client.Common.Tests;

public class FileUtilitiesTests
{
    [Fact]
    public void FindDirectory_FindsTheFolderAboveTheStart_OrNull()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var prod = root.CreateSubdirectory("Prod");
        // Prod is a sibling of bin, so the search must climb from bin/Debug to the root before it
        // can see it.
        var start = root.CreateSubdirectory(Path.Combine("bin", "Debug"));

        Assert.Equal(prod.FullName, FileUtilities.FindDirectory(start, "Prod")!.FullName);
        // A random name exists nowhere, so the search gives null.
        Assert.Null(FileUtilities.FindDirectory(start, Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task DownloadFileAsync_CopiesAFileUri_WithAndWithoutProgress()
    {
        var source = Path.GetTempFileName();
        var content = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(source, content);
        using var httpClient = new HttpClient();

        using var plain = new MemoryStream();
        await FileUtilities.DownloadFileAsync(httpClient, new Uri(source), plain);
        using var withProgress = new MemoryStream();
        var progress = new List<(long, long)>();
        // The callback gets (bytes read, total) pairs; for the 4096-byte file the last call is
        // (4096, 4096).
        await FileUtilities.DownloadFileAsync(httpClient, new Uri(source), withProgress, default, (read, total) => progress.Add((read, total)));

        Assert.Equal(content, plain.ToArray());
        Assert.Equal(content, withProgress.ToArray());
        Assert.Equal((4096L, 4096L), progress.Last());
    }

    [Fact]
    public void HashFile_GivesTheFilesSha1()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "PelnoZa");

        // The file's bytes are hashed directly with SHA1.HashData, and the two byte arrays must
        // match.
        Assert.Equal(SHA1.HashData(File.ReadAllBytes(file)), FileUtilities.HashFile(new FileInfo(file)));
    }
}
