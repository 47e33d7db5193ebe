using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ContactNotes
{
	/// <summary>
	/// The versioned notes document, as persisted to and loaded from JSON. The single
	/// source of truth for the on-disk schema: serialization/deserialization and — via
	/// <see cref="Parse(string)"/> — legacy import all route through here.
	/// </summary>
	/// <remarks>
	/// <para>Current schema (<see cref="CurrentVersion"/>):
	/// <c>{ "Version": 1, "Notes": { "&lt;contact user id&gt;": "&lt;note&gt;", ... } }</c> —
	/// keyed by contact user ID, so renaming a contact never misaligns notes and a note survives
	/// its contact being removed and re-added.</para>
	/// <para>Legacy notes saved by ResoniteModLoader's <c>ContactNotes</c> are recognized
	/// without a <c>Version</c> member (see <see cref="Parse(string)"/>), and non-notes documents
	/// (e. g. 3.0.0's <c>{ "Sections": ... }</c>) are safely rejected by the hard-error contract.</para>
	/// </remarks>
	public sealed record NotesDocument
	{
		/// <summary>
		/// The exact, case-sensitive key "null" in a legacy dictionary is counted as skipped, never
		/// imported.
		/// </summary>
		private const string LegacyNoContactKey = "null";

		public const int CurrentVersion = 1;

		/// <summary>
		/// Names bind in any case, to match the case-insensitive check in HasVersion. Serialize
		/// uses the same options and writes the declared names.
		/// </summary>
		private static readonly JsonSerializerOptions SerializerOptions = new()
		{
			PropertyNameCaseInsensitive = true
		};

		public int Version { get; init; } = CurrentVersion;
		public Dictionary<string, string> Notes { get; set; } = [];

		/// <summary>
		/// Parses a notes document from its JSON form, which is either the current versioned
		/// format or a legacy versionless ResoniteModLoader notes dictionary.
		/// </summary>
		/// <remarks>
		/// <para>See <see cref="NotesDocument"/>.</para>
		/// </remarks>
		/// <exception cref="NotesDocumentException"/>
		public static NotesDocument Parse(string json) => Parse(json, out _);

		/// <summary>
		/// Parses a notes document from its JSON form, which is either the current versioned format or a
		/// legacy versionless ResoniteModLoader notes dictionary.
		/// </summary>
		/// <param name="summary">What was loaded, for display. Only valid when this returns normally.</param>
		/// <exception cref="NotesDocumentException"/>
		public static NotesDocument Parse(string json, out NotesLoadSummary summary)
		{
			JsonDocument parsed;

			try
			{
				parsed = JsonDocument.Parse(json);
			}
			catch (JsonException exc)
			{
				throw new NotesDocumentException($"The notes document isn't valid JSON: {exc.Message}", exc);
			}

			// Disposal starts only after a successful parse; every later path, including the
			// throws, disposes the document.
			using var document = parsed;
			var root = document.RootElement;

			if (root.ValueKind != JsonValueKind.Object)
				throw new NotesDocumentException($"The notes document must be an object, but is a {root.ValueKind}.");

			// Only a missing Version member leads to legacy import. A Version of null or of the
			// wrong type fails deserialization below.
			if (!HasVersion(root))
				return ImportLegacy(root, out summary);

			NotesDocument doc;

			try
			{
				doc = root.Deserialize<NotesDocument>(SerializerOptions)!;
			}
			catch (JsonException exc)
			{
				throw new NotesDocumentException($"The notes document doesn't match its format: {exc.Message}", exc);
			}

			if (doc is null)
				throw new NotesDocumentException("The notes document is empty.");

			// Newer versions are rejected; any version up to CurrentVersion passes.
			if (doc.Version > CurrentVersion)
				throw new NotesDocumentException($"The notes document is version {doc.Version}, but only up to {CurrentVersion} is understood.");

			// An explicit "Notes": null becomes an empty dictionary.
			doc.Notes ??= [];
			if (doc.Notes.Any(note => note.Value is null))
				throw new NotesDocumentException("The notes document has a note that isn't a string.");
			// {"Version":1,"Notes":{"a":"x","b":""}} gives "version 1; 2 note(s), 1 empty".
			summary = new($"version {doc.Version}", doc.Notes.Count, doc.Notes.Count(note => note.Value.Length == 0));

			return doc;
		}

		public string Serialize() => JsonSerializer.Serialize(this, SerializerOptions);

		// "Not a notes document" is (by design) not knowable for sure — a legacy versionless
		// notes dictionary can look exactly like most non-notes JSON (e. g. {} or {"?": "?"}) — and a
		// legacy dictionary doesn't need importing anyway.
		private static bool HasVersion(JsonElement root)
		{
			// Matches in any case, like the deserializer.
			foreach (var property in root.EnumerateObject())
			{
				if (property.Name.Equals(nameof(Version), StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		/// <remarks>
		/// <para>See <see cref="NotesDocument"/>.</para>
		/// </remarks>
		/// <exception cref="NotesDocumentException"/>
		private static NotesDocument ImportLegacy(JsonElement root, out NotesLoadSummary summary)
		{
			var notes = new Dictionary<string, string>();
			var empty = 0;
			var skipped = 0;

			foreach (var property in root.EnumerateObject())
			{
				// One non-string value, null included, rejects the whole document; nothing is
				// imported in part.
				if (property.Value.ValueKind != JsonValueKind.String)
				{
					throw new NotesDocumentException($"The notes document doesn't declare a version, and \"{property.Name}\" isn't a string, so it isn't a ResoniteModLoader notes file either.");
				}

				if (property.Name.Equals(LegacyNoContactKey, StringComparison.Ordinal))
				{
					skipped++;
					continue;
				}

				var note = property.Value.GetString() ?? string.Empty;
				// If a key repeats, the later value wins.
				notes[property.Name] = note;

				if (note.Length == 0) empty++;
			}

			// {"u1":"hi","u2":"","null":"x"} gives "versionless (ResoniteModLoader); 2 note(s), 1
			// empty, 1 non-note entry skipped".
			summary = new("versionless (ResoniteModLoader)", notes.Count, empty, skipped);

			return new NotesDocument { Version = CurrentVersion, Notes = notes };
		}
	}

	/// <summary>
	/// Why a notes document couldn't be parsed or validated. The <see cref="Exception.Message"/>
	/// is a display-ready explanation (no type prefix) — use <see cref="object.ToString"/>, which
	/// includes the originating exception for developers.
	/// </summary>
	public sealed class NotesDocumentException : Exception
	{
		public NotesDocumentException(string message, Exception? innerException = null)
			: base(message, innerException)
		{ }
	}

	/// <summary>
	/// What was loaded from a notes document, for display. Only counts — note contents stay
	/// private.
	/// </summary>
	public readonly record struct NotesLoadSummary(string Format, int Notes, int Empty, int Skipped = 0)
	{
		public override string ToString()
		{
			// Zero or fewer skipped entries add nothing; exactly 1 reads "entry".
			var skipped = Skipped <= 0 ? "" : $", {Skipped} non-note entr{(Skipped == 1 ? "y" : "ies")} skipped";

			return $"{Format}; {Notes} note(s), {Empty} empty{skipped}";
		}
	}
}
