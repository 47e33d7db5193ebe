/*
 * Checks `NotesDocument.Parse` on the versionless ResoniteModLoader dictionary and on inputs it
 * must refuse, each with its reason. It also checks which names `NotesNaming` creates and selects,
 * and which file names `NotesFileName` accepts.
 */
using Xunit;

namespace ContactNotes.Tests;

public class NotesDocumentTests
{
    [Fact]
    public void A_versionless_ResoniteModLoader_dictionary_is_imported_without_its_null_entry()
    {
        // U-bob's empty note is kept; only the entry keyed "null" is dropped.
        var document = NotesDocument.Parse("{\"U-alice\":\"a\",\"U-bob\":\"\",\"null\":\"x\"}", out var summary);

        Assert.Equal(new() { ["U-alice"] = "a", ["U-bob"] = "" }, document.Notes);
        Assert.Equal(new NotesLoadSummary("versionless (ResoniteModLoader)", 2, 1, 1), summary);
        // Serializing the imported document and parsing it again gives the same notes, so an
        // import saves in a format `Parse` reads back.
        Assert.Equal(document.Notes, NotesDocument.Parse(document.Serialize()).Notes);
    }

    [Theory]
    [InlineData("{ broken", "isn't valid JSON")]
    [InlineData("[]", "must be an object")]
    [InlineData("{\"Version\":2,\"Notes\":{}}", "only up to 1 is understood")]
    [InlineData("{\"Version\":1,\"Notes\":[]}", "doesn't match its format")]
    [InlineData("{\"Sections\":{}}", "isn't a ResoniteModLoader notes file either")]
    public void What_isnt_a_notes_document_is_refused_with_the_reason(string json, string reason)
    {
        // `Assert.Throws` requires exactly `NotesDocumentException`, not a subclass, and the
        // message must contain the given reason.
        Assert.Contains(reason, Assert.Throws<NotesDocumentException>(() => NotesDocument.Parse(json)).Message);
    }
}

public class NotesNamingTests
{
    [Fact]
    public void Timestamped_names_carry_the_milliseconds_and_select_only_their_own_documents_oldest_first()
    {
        var naming = new NotesNaming(NotesFileNameMode.Timestamped, "Contacts.json");

        // `DateTime(2026, 1, 2, 3, 4, 5, 6)` becomes "2026-01-02T03-04-05.006": the time's colons
        // are written as dashes and the milliseconds as three digits.
        Assert.Equal("Contacts_2026-01-02T03-04-05.006.json", naming.Create(new DateTime(2026, 1, 2, 3, 4, 5, 6)));
        // Only Contacts_ stamps with a .json extension survive, in any case (.JSON included). The
        // static name, other base names and .txt are dropped, and January comes before March
        // whatever the input order.
        Assert.Equal(["Contacts_2026-01-02T03-04-05.006.JSON", "Contacts_2026-03-01T00-00-00.000.json"], naming.Select(
            ["Contacts_2026-03-01T00-00-00.000.json", "Contacts.json", "Other_2026-01-01T00-00-00.000.json",
                "Contacts_2026-01-02T03-04-05.006.JSON", "Contacts_2026-01-01T00-00-00.000.txt"]));
        // "contacts.json" is not selected, so the base name is matched by case even though the
        // extension is not.
        Assert.Equal(["Contacts.json"], NotesNaming.Default.Select(["contacts.json", "Contacts.json", "Contacts_2026-01-01T00-00-00.000.json"]));
    }

    [Theory]
    [InlineData("Notes.json", true)]
    [InlineData(" ", false)]
    [InlineData("..", false)]
    [InlineData("a/b.json", false)]
    [InlineData("a\\b.json", false)]
    public void File_names_are_valid_only_without_a_path(string name, bool valid)
    {
        Assert.Equal(valid, NotesFileName.IsValid(name));
    }
}
