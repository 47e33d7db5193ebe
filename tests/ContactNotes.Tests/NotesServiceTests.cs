/*
 * Drives `NotesService` directly on local temp folders opened as file URIs. `LoadAsync` binds a
 * service to a folder and a naming, `Save` queues notes, and `FlushAsync` writes them. The tests
 * cover naming adoption, keeping failed writes, pruning, refused switches and carrying notes to a
 * new folder. `SaveAsync` is reused by `StorageTests` for the other kinds of folder.
 */
using UriStorage;
using Xunit;

namespace ContactNotes.Tests;

public class NotesServiceTests
{
    static readonly NotesNaming Static = NotesNaming.Default;
    static readonly NotesNaming Timestamped = new(NotesFileNameMode.Timestamped, "Contacts.json");

    static string NewFolder() => Directory.CreateTempSubdirectory("contactnotes-").FullName;

    /// <summary>
    /// An absolute path turns into a file: URI, which `LocalFileStorageProvider` opens.
    /// </summary>
    static IStoredFolder Open(string path) => new LocalFileStorageProvider().Open(new Uri(path));

    static async Task<NotesService> LoadAsync(string path, NotesNaming naming)
    {
        var service = new NotesService();
        // Loading must succeed even for an empty folder or one that doesn't exist yet.
        Assert.True(await service.LoadAsync(Open(path), naming));
        return service;
    }

    internal static async Task SaveAsync(NotesService service, string note)
    {
        // Each save replaces the whole set of notes with one entry for U-alice, then flushes and
        // requires the write to succeed.
        service.Save(new() { ["U-alice"] = note });
        Assert.True(await service.FlushAsync());
        await Task.Delay(5); // the next timestamped name is a millisecond later at least
    }

    [Fact]
    public async Task Static_naming_replaces_its_document_while_timestamped_naming_creates_one_a_save_and_unchanged_notes_are_skipped()
    {
        var folder = NewFolder();
        var service = await LoadAsync(folder, Static);
        await SaveAsync(service, "one");
        await SaveAsync(service, "two");
        Assert.Equal(["Contacts.json"], Directory.GetFiles(folder).Select(Path.GetFileName));

        // The count of 3 is the static Contacts.json plus one stamped document for "three" and one
        // for "four". The repeated "three" wrote nothing.
        Assert.True(await service.AdoptNamingAsync(Timestamped));
        await SaveAsync(service, "three");
        await SaveAsync(service, "three");
        await SaveAsync(service, "four");
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        // A fresh load under timestamped naming reads the newest stamp and ignores Contacts.json.
        Assert.Equal("four", (await LoadAsync(folder, Timestamped)).Document.Notes["U-alice"]);
    }

    [Fact]
    public async Task A_failed_write_is_kept_and_written_by_the_next_flush()
    {
        var parent = NewFolder();
        var folder = Path.Combine(parent, "notes");
        // A file named "notes" blocks creating the folder, so the write fails.
        File.WriteAllText(Path.Combine(parent, "notes"), "a file where the folder should be");
        var service = await LoadAsync(folder, Static);

        service.Save(new() { ["U-alice"] = "kept" });
        Assert.False(await service.FlushAsync());
        Assert.Equal(NotesStatus.SaveFailed, service.Status);
        // The failed write stays queued (one pending) with `SaveFailed`, and the next `FlushAsync`
        // after the path is cleared writes it and returns to `Ready`.
        Assert.Equal(1, service.PendingCount);

        File.Delete(Path.Combine(parent, "notes"));
        Assert.True(await service.FlushAsync());
        Assert.Equal(NotesStatus.Ready, service.Status);
        Assert.Equal("kept", (await LoadAsync(folder, Static)).Document.Notes["U-alice"]);
    }

    [Fact]
    public async Task Older_documents_are_deleted_only_while_pruning_is_on_and_other_files_are_kept()
    {
        var folder = NewFolder();
        // This has a stamped base name but a .txt extension, so pruning must leave it alone.
        var other = Path.Combine(folder, "Contacts_2026-01-01T00-00-00.000.txt");
        File.WriteAllText(other, "not a notes document");
        var service = await LoadAsync(folder, Timestamped);
        await SaveAsync(service, "one");
        await SaveAsync(service, "two");
        Assert.Equal(2, Directory.GetFiles(folder, "*.json").Length);

        // Pruning takes effect at the next save, which leaves one .json document holding "three".
        service.PruneOlderDocuments = true;
        await SaveAsync(service, "three");
        Assert.Equal("three", NotesDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*.json")))).Notes["U-alice"]);
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task Adopting_a_naming_whose_documents_would_replace_the_loaded_notes_is_refused()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "Contacts.json"), "{\"Version\":1,\"Notes\":{\"U-alice\":\"static\"}}");
        File.WriteAllText(Path.Combine(folder, "Contacts_2026-01-01T00-00-00.000.json"), "{\"Version\":1,\"Notes\":{\"U-bob\":\"stamped\"}}");
        var service = await LoadAsync(folder, Static);

        // The static and stamped documents hold different notes, so adopting stamped naming while
        // U-alice's note is loaded is refused and the loaded note stays.
        Assert.False(await service.AdoptNamingAsync(Timestamped));
        Assert.Contains("Switching would replace one set with the other", service.LastError);
        Assert.Equal("static", service.Document.Notes["U-alice"]);

        // With no notes in memory nothing would be lost, so the same adoption is accepted and
        // loads the stamped document's notes.
        service.Document.Notes.Clear();
        Assert.True(await service.AdoptNamingAsync(Timestamped));
        Assert.Equal("stamped", service.Document.Notes["U-bob"]);
    }

    [Fact]
    public async Task Switching_folders_writes_the_carried_notes_into_the_new_folder()
    {
        var service = await LoadAsync(NewFolder(), Static);
        service.Document.Notes["U-alice"] = "carried";
        var destination = Path.Combine(NewFolder(), "new");

        // The destination folder "new" doesn't exist yet. The switch creates it and writes the
        // given notes there, and the service keeps them as its document.
        Assert.True(await service.SwitchToAsync(Open(destination), Timestamped, service.Document.Notes));

        Assert.Equal("carried", service.Document.Notes["U-alice"]);
        Assert.Equal("carried", (await LoadAsync(destination, Timestamped)).Document.Notes["U-alice"]);
    }
}
