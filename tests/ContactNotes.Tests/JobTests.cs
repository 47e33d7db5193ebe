/*
 * Each test writes files into a fresh `Player` folder, plays a script of dialog commands through
 * the example, then checks the printed lines and the files on disk. Options are set in one of two
 * ways: by writing the mod's config JSON before the run, or with "set" commands during it. A
 * second `Play` on the same `Player` acts as a restart over the same files. Toasts appear in the
 * output as "[toast, red]" or "[toast, green]" lines, so failures and successes are asserted by
 * their text.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ContactNotes.Tests;

/// <summary>
/// One test a job of DESIGN.md, through the example as a player runs it: the stand-in MonkeyLoader loads the
/// mod and the contacts dialog drives it. Toasts (job 10) are checked where they show, green and red.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Read by the example at start, relative to the player's folder. Writing it before `Play`
    /// fixes options before the mod loads.
    /// </summary>
    const string Config = "MonkeyLoader/Configs/ContactNotes.json";

    /// <summary>
    /// `Settings("\"TimestampedFiles\": true")` gives {"ContactNotesConfig": {"TimestampedFiles":
    /// true}}; the doubled braces are literal braces in the interpolated string.
    /// </summary>
    static string Settings(string values) => $"{{\"ContactNotesConfig\": {{{values}}}}}";

    /// <summary>
    /// Parses a written document back with the mod's `NotesDocument`, so assertions compare note
    /// maps rather than JSON text.
    /// </summary>
    static Dictionary<string, string> NotesIn(Player player, string file) =>
        NotesDocument.Parse(File.ReadAllText(player.PathOf(file))).Notes;

    [Fact]
    public void Load_at_start_falls_back_to_the_other_naming_and_imports_its_newest_versionless_document()
    {
        var player = new Player();
        // There is no Contacts.json, only two versionless timestamped documents. The expected note
        // is the February one's, so the newer stamp is the one imported.
        player.Write("ContactNotes/Contacts_2026-01-01T00-00-00.000.json", "{\"U-alice\": \"older\"}");
        player.Write("ContactNotes/Contacts_2026-02-01T00-00-00.000.json", "{\"U-alice\": \"from ResoniteModLoader\", \"null\": \"\"}");

        Assert.Contains("notes field: from ResoniteModLoader", player.Play("open; select U-alice; show"));
    }

    [Fact]
    public void An_unreadable_document_shows_the_status_and_nothing_is_written()
    {
        var player = new Player();
        player.Write("ContactNotes/Contacts.json", "{ not json");

        // Timestamped naming is on, the broken document is opened, a note is typed and deselected,
        // and then `SaveNow` is pressed. The expected red toasts, the untouched file and the
        // absence of any new stamped file show that a failed load blocks every save instead of
        // overwriting the document.
        var output = player.Play("set TimestampedFiles true; open; show; select U-alice; type lost; select; settings MonkeyLoader/ContactNotes/ContactNotes.SaveNow; show");

        Assert.Contains("[toast, red] Contact Notes: Couldn't load the notes: The notes document isn't valid JSON", output);
        Assert.Contains("[toast, red] Contact Notes: Couldn't save the notes: The notes document isn't valid JSON", output);
        // Slicing from the last "> show" echo checks that the load failure is still reported after
        // the save attempts, not only when the dialog first opened.
        Assert.Contains("text: Failed to load the notes:\\nThe notes document isn't valid JSON", output[output.LastIndexOf("> show")..]);
        Assert.Equal("{ not json", File.ReadAllText(player.PathOf("ContactNotes/Contacts.json")));
        Assert.Equal(["Contacts.json"], player.Files());
    }

    [Fact]
    public void The_panel_splits_the_sessions_column_by_the_share_and_shows_the_hint_until_a_contact_is_selected()
    {
        // The default share gives the sessions 0.00 to 0.75 of the height. Setting 0.4 moves the
        // split to 0.60, so the share is the notes' part.
        var output = new Player().Play("open; show; set NotesPanelShare 0.4; select U-alice; show");

        // The hint text is printed with its line breaks escaped as "\n", hence the `Replace`.
        Assert.Contains("Sessions: 0.00 to 0.75 of the height\nNotes: 0.75 to 1.00 of the height\n"
            + "  text: " + ContactNotesConfig.DefaultHintText.Replace("\n", "\\n") + "\n", output);
        // `EndsWith` shows that once a contact is selected the hint is gone and an empty notes
        // field is the last thing printed.
        Assert.EndsWith("Sessions: 0.00 to 0.60 of the height\nNotes: 0.60 to 1.00 of the height\n  notes field: ", output);
    }

    [Fact]
    public void A_note_is_saved_when_another_contact_is_selected_and_shown_after_a_restart()
    {
        var player = new Player();
        // Selecting another contact saves the previous note. The expected document holds U-alice
        // alone, so what was typed for U-bob is not stored.
        player.Play("open; select U-alice; type Met at the dance club; select U-bob; type \\n ; select U-carol");
        Assert.Equal(new() { ["U-alice"] = "Met at the dance club" }, NotesIn(player, "ContactNotes/Contacts.json"));

        // A second `Play` restarts the example on the same folder. "select" with no id deselects,
        // which saves "Likes jazz" over the old note in the same single file.
        Assert.Contains("notes field: Met at the dance club", player.Play("open; select U-alice; show; type Likes jazz; select"));
        Assert.Equal(new() { ["U-alice"] = "Likes jazz" }, NotesIn(player, "ContactNotes/Contacts.json"));
        Assert.Equal(["Contacts.json"], player.Files());
    }

    [Fact]
    public void A_naming_switch_is_adopted_and_timestamped_naming_writes_a_new_document_each_save()
    {
        var player = new Player();
        // The expected listing has two stamped Contacts_ documents and one Other_ document.
        // Contacts.json would sort first ('.' is below '_'), yet `files[0]` is stamped, so no
        // static document was written. The stamped ones hold "one" then "two", and `Single` proves
        // there is exactly one Other_ file. The path-like "a/b" is refused.
        var output = player.Play("open; select U-alice; type one; set TimestampedFiles true; "
            + "type two; select; set FileName a/b; set FileName Other.json");

        Assert.Contains("FileName refuses \"a/b\".", output);
        var files = player.Files();
        Assert.Matches(@"^Contacts_\d{4}-\d\d-\d\dT\d\d-\d\d-\d\d\.\d{3}\.json$", files[0]);
        Assert.Equal(["one", "two"], files[..2].Select(file => NotesIn(player, "ContactNotes/" + file)["U-alice"]));
        Assert.Matches(@"^Other_.*\.json$", Assert.Single(files[2..]));
    }

    [Fact]
    public void A_refused_naming_switch_shows_a_toast_and_the_toggle_reverts()
    {
        var player = new Player();
        player.Write("ContactNotes/Contacts.json", "{\"Version\":1,\"Notes\":{\"U-alice\":\"static\"}}");
        player.Write("ContactNotes/Contacts_2026-01-01T00-00-00.000.json", "{\"Version\":1,\"Notes\":{\"U-bob\":\"stamped\"}}");
        player.Write("ContactNotes/Other.json", "{\"Version\":1,\"Notes\":{\"U-carol\":\"other\"}}");

        // Static, stamped and Other.json documents all hold notes, so each naming switch is
        // refused. That gives two "Couldn't switch" lines, and both settings are listed back at
        // their old values.
        var output = player.Play("set TimestampedFiles true; set FileName Other.json; settings MonkeyLoader/ContactNotes");

        Assert.Contains("[toast, red] Contact Notes: Couldn't switch how the notes are named: The folder already has notes under Contacts_*.json", output);
        Assert.Equal(2, Regex.Matches(output, "Couldn't switch").Count);
        Assert.Contains("  FileName: Contacts.json\n  TimestampedFiles: False", output);
    }

    [Fact]
    public void Delete_old_files_keeps_only_the_newest_timestamped_document()
    {
        var player = new Player();
        // Timestamped naming is configured before start. Only turning `DeleteOldFiles` on, with no
        // save, already leaves just the February document.
        player.Write(Config, Settings("\"TimestampedFiles\": true"));
        player.Write("ContactNotes/Contacts_2026-01-01T00-00-00.000.json", "{\"Version\":1,\"Notes\":{\"U-alice\":\"old\"}}");
        player.Write("ContactNotes/Contacts_2026-02-01T00-00-00.000.json", "{\"Version\":1,\"Notes\":{\"U-alice\":\"newer\"}}");

        player.Play("set DeleteOldFiles true");
        Assert.Equal(["Contacts_2026-02-01T00-00-00.000.json"], player.Files());

        // The save then writes a new stamped document and prunes February's, so exactly one file
        // remains, holding "newest".
        player.Play("open; select U-alice; type newest; select");
        Assert.Equal("newest", NotesIn(player, "ContactNotes/" + Assert.Single(player.Files()))["U-alice"]);
    }

    [Fact]
    public void A_saved_folder_change_carries_the_notes_there_and_an_unusable_folder_reverts()
    {
        var player = new Player();
        // The note is saved in ContactNotes, then moved by changing `SaveFolder` and saving. The
        // ftp folder is refused with a toast, and `SaveFolder` is listed back as "moved".
        var output = player.Play("open; select U-alice; type moving; select; set SaveFolder moved; save; "
            + "set SaveFolder ftp://nowhere; save; settings MonkeyLoader/ContactNotes");

        Assert.Equal(new() { ["U-alice"] = "moving" }, NotesIn(player, "moved/Contacts.json"));
        Assert.Contains("[toast, red] Contact Notes: Can't use \"ftp://nowhere/\" for the notes: The scheme \"ftp\" isn't supported.", output);
        Assert.Contains("  SaveFolder: moved\n", output);
    }

    [Fact]
    public void A_folder_change_with_no_notes_in_memory_picks_up_that_folders_notes_and_a_reset_applies_at_once()
    {
        var player = new Player();
        player.Write("elsewhere/Contacts.json", "{\"Version\":1,\"Notes\":{\"U-alice\":\"there\"}}");

        // U-bob is selected but nothing is typed, so no notes are in memory and the new folder's
        // notes are loaded instead of carried. Resetting `SaveFolder` with no save command still
        // writes "there" into ContactNotes, so a reset takes effect at once.
        var output = player.Play("open; select U-bob; set SaveFolder elsewhere; save; select U-alice; show; reset SaveFolder");

        Assert.Contains("notes field: there", output);
        Assert.Equal(new() { ["U-alice"] = "there" }, NotesIn(player, "ContactNotes/Contacts.json"));
    }

    [Fact]
    public void WebDav_notes_load_once_the_credentials_are_mended_and_saves_go_to_the_server()
    {
        using var server = new WebDavServer();
        Directory.CreateDirectory(Path.Combine(server.Root, "notes"));
        File.WriteAllText(Path.Combine(server.Root, "notes", "Contacts.json"), "{\"Version\":1,\"Notes\":{\"U-alice\":\"on the server\"}}");
        var player = new Player();
        // The first load uses the wrong password and must fail with 401 in the panel's text. After
        // the password is set, `ReloadNow` loads the server's note, and the edit is saved into the
        // server's file.
        player.Write(Config, Settings($"\"SaveFolder\": \"{server.Url("notes")}\", \"WebDavUsername\": \"u\", \"WebDavPassword\": \"wrong\""));

        var output = player.Play("open; show; set WebDavPassword p; settings MonkeyLoader/ContactNotes/ContactNotes.ReloadNow; "
            + "select U-alice; show; type edited; select");

        Assert.Matches("text: Failed to load the notes:.*401", output);
        Assert.Contains("notes field: on the server", output);
        Assert.Contains("edited", File.ReadAllText(Path.Combine(server.Root, "notes", "Contacts.json")));
    }

    [Fact]
    public void A_note_typed_while_the_last_one_is_still_being_saved_to_a_slow_server_stays_in_the_field()
    {
        using var server = new WebDavServer();
        Directory.CreateDirectory(Path.Combine(server.Root, "notes"));
        // Every chunk of a request to the server is held back 500 ms. "wait 3000" leaves time for
        // the first load through the proxy before the dialog opens.
        using var slow = new SlowProxy(server.Port, 500);
        var player = new Player();
        player.Write(Config, Settings($"\"SaveFolder\": \"http://127.0.0.1:{slow.Port}/notes\", \"WebDavUsername\": \"u\", \"WebDavPassword\": \"p\""));

        // Selecting U-bob starts the slow save of "first" while "second" is typed. The field must
        // still read "second" after the save completes, and the server's file must hold "first".
        var output = player.Play("wait 3000; open; select U-alice; type first; select U-bob; type second; wait 2000; show");

        Assert.EndsWith("notes field: second", output);
        Assert.Contains("first", File.ReadAllText(Path.Combine(server.Root, "notes", "Contacts.json")));
    }

    [Fact]
    public void The_settings_actions_are_listed_and_a_click_runs_one_and_moves_back_up()
    {
        var player = new Player();
        // `SaveNow` is pressed while U-alice is still selected, and the file is expected to hold
        // the typed text, so a manual save includes the note in the field.
        var output = player.Play("open; select U-alice; type saved by hand; settings MonkeyLoader/ContactNotes/ContactNotes.SaveNow");

        Assert.Contains("  Save notes manually  > MonkeyLoader/ContactNotes/ContactNotes.SaveNow\n"
            + "  Reload notes manually  > MonkeyLoader/ContactNotes/ContactNotes.ReloadNow", output);
        // Right after the click, the parent page "MonkeyLoader/ContactNotes:" is printed, which is
        // the move back up.
        Assert.Contains("> settings MonkeyLoader/ContactNotes/ContactNotes.SaveNow\nMonkeyLoader/ContactNotes:", output);
        Assert.Contains("[toast, green] Contact Notes: Notes saved to storage.", output);
        Assert.Equal(new() { ["U-alice"] = "saved by hand" }, NotesIn(player, "ContactNotes/Contacts.json"));
    }

    [Fact]
    public void Saves_queued_after_a_failed_write_are_flushed_on_exit()
    {
        var player = new Player();
        // A file named "blocked" stands where the folder should be, so the first save fails with a
        // red toast.
        player.Write("blocked", "a file where the folder should be");
        player.Write(Config, Settings("\"SaveFolder\": \"blocked/notes\""));

        // The callback removes the blocking file when "> wait 2000" is echoed. The document exists
        // after the run ends, so the failed save was kept and written by exit.
        var output = player.Play("open; select U-alice; type kept; select; wait 2000",
            line => { if (line == "> wait 2000") File.Delete(player.PathOf("blocked")); });

        Assert.Contains("[toast, red] Contact Notes: Couldn't save the notes:", output);
        Assert.Equal(new() { ["U-alice"] = "kept" }, NotesIn(player, "blocked/notes/Contacts.json"));
    }
}
