/*
 * Runs one save-and-reload cycle against each kind of folder the mod supports: a local path,
 * rclone's WebDAV and the resrec cloud. Each folder is built by `StorageProviders` from a URI, and
 * the read-back uses a second, fresh provider set. A second test checks that each kind reports its
 * failure through its own exception type. xUnit creates one `WebDavServer` for this class through
 * `IClassFixture`, shares it across these tests and disposes it afterwards.
 */
using System.Net.Http.Headers;
using System.Text;
using FrooxEngine;
using MonkeyLoader.Logging;
using UriStorage;
using UriStorage.ResoniteCloud;
using Xunit;

namespace ContactNotes.Tests;

/// <summary>Each kind of folder, as the mod builds its storage: a local folder, rclone's WebDAV, the stand-in cloud.</summary>
public class StorageTests(WebDavServer server) : IClassFixture<WebDavServer>
{
    /// <summary>
    /// Every `Providers()` call hands the cloud provider this same `Engine`.
    /// </summary>
    static readonly Engine Engine = new();

    /// <summary>
    /// Basic authentication: base64 of "u:" plus the password, sent with every request of a new
    /// client.
    /// </summary>
    static HttpClient Client(string password) => new()
    {
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("u:" + password))) }
    };

    /// <summary>
    /// `Providers("wrong")` gives a WebDAV client that rclone answers with 401.
    /// </summary>
    static StorageProviders Providers(string password = "p") => new([
        new LocalFileStorageProvider(),
        new WebDavStorageProvider(() => Client(password)),
        new ResoniteCloudStorageProvider(() => Engine, new Logger(null, "Tests"))
    ]);

    /// <summary>
    /// Each call gives a new folder that doesn't exist yet: "notes" under a fresh temp folder, a
    /// GUID-named WebDAV path, or a GUID path under owner U-tester. `Guid:N` writes 32 hex digits
    /// without dashes.
    /// </summary>
    Uri Folder(string kind) => kind switch
    {
        "file" => new Uri(Directory.CreateTempSubdirectory("contactnotes-").FullName + "/notes"),
        "webdav" => server.Url($"notes-{Guid.NewGuid():N}"),
        _ => new Uri($"resrec:///U-tester/Notes/{Guid.NewGuid():N}")
    };

    [Theory]
    [InlineData("file")]
    [InlineData("webdav")]
    [InlineData("resrec")]
    public async Task Notes_saved_to_each_kind_of_folder_replace_the_older_documents_and_are_read_back_by_a_fresh_load(string kind)
    {
        var location = Folder(kind);
        var naming = new NotesNaming(NotesFileNameMode.Timestamped, "Contacts.json");
        // With pruning on, the two saves below must leave exactly one document.
        var service = new NotesService { PruneOlderDocuments = true };
        Assert.True(await service.LoadAsync(Providers().Create(location), naming));

        await NotesServiceTests.SaveAsync(service, "first");
        await NotesServiceTests.SaveAsync(service, "second");

        var folder = Providers().Create(location);
        // A fresh provider set must list exactly one entry, and it must be a file.
        Assert.Equal(StorageEntryKind.File, Assert.Single(await folder.ListAsync()).Kind);
        var fresh = new NotesService();
        Assert.True(await fresh.LoadAsync(folder, naming));
        Assert.Equal("second", fresh.Document.Notes["U-alice"]);
    }

    [Fact]
    public async Task Each_kind_of_folder_reports_why_it_failed()
    {
        var blocked = Directory.CreateTempSubdirectory("contactnotes-").FullName + "/file";
        File.WriteAllText(blocked, "");
        // A regular file as the parent makes the local write fail. `ThrowsAnyAsync` also accepts
        // `IOException` subclasses such as `DirectoryNotFoundException`.
        await Assert.ThrowsAnyAsync<IOException>(() => Providers().Create(new Uri(blocked + "/notes")).CreateFileAsync("Contacts.json", "{}"));

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Providers("wrong").Create(Folder("webdav")).ListAsync());
        Assert.Contains("401", refused.Message);

        // The owner "nobody" has neither the "U-" nor the "G-" prefix, so the cloud's error text
        // is expected inside an `InvalidOperationException`.
        var cloud = await Assert.ThrowsAsync<InvalidOperationException>(() => Providers().Create(new Uri("resrec:///nobody/Notes")).ListAsync());
        Assert.Contains("Invalid owner id", cloud.Message);

        // An unsupported scheme is refused by `Create` itself, synchronously, before any folder
        // call.
        Assert.Contains("\"ftp\" isn't supported", Assert.Throws<NotSupportedException>(() => Providers().Create(new Uri("ftp://host/notes"))).Message);
    }
}
