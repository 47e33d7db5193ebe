using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ContactNotes
{
	/// <summary>
	/// How contact notes are named: one fixed file, or one per save, to back up older saves.
	/// </summary>
	public enum NotesFileNameMode
	{
		/// <summary>A single fixed file, overwritten on every save.</summary>
		Static,

		/// <summary>
		/// A new file on every save, with the time of saving as part of its name.
		/// </summary>
		Timestamped,
	}

	/// <summary>
	/// The full naming configuration: the mode plus the fixed name.
	/// </summary>
	public readonly record struct NotesNaming(
		NotesFileNameMode Mode,
		string StaticFileName)
	{
		/// <summary>
		/// The default naming: the single fixed file <c>Contacts.json</c>.
		/// </summary>
		public static NotesNaming Default { get; } = new(NotesFileNameMode.Static, ContactNotesConfig.DefaultFileName);

		/// <summary>
		/// Create this mode's file name for <paramref name="timestamp"/> (local time): the static name,
		/// or <c>&lt;prefix&gt;_&lt;timestamp&gt;.&lt;ms&gt;&lt;extension&gt;</c>. Equal timestamps yield <i>equal</i> names, hence the fractional second (up to
		/// 3 digits).
		/// </summary>
		public string Create(DateTime timestamp) => Mode switch
		{
			NotesFileNameMode.Static => StaticFileName,
			NotesFileNameMode.Timestamped
				=> $"{TimestampedPrefix}{timestamp.ToString(NotesFileName.TimestampFormat, CultureInfo.InvariantCulture)}" +
				   $".{timestamp.ToString("fff", CultureInfo.InvariantCulture)}{TimestampedExtension}",
			_ => throw new ArgumentOutOfRangeException(nameof(Mode), Mode, "Unknown notes file name mode."),
		};

		/// <summary>
		/// The documents belonging to this naming, oldest first: just the static file, or this
		/// naming's timestamped files. Names may be differently cased than the templates, hence
		/// the case-insensitive match on the timestamped extension.
		/// </summary>
		public IReadOnlyList<string> Select(IEnumerable<string> documentNames)
		{
			// Copied to locals because lambdas inside a struct can't capture this.
			var staticFileName = StaticFileName;
			var prefix = TimestampedPrefix;
			var extension = TimestampedExtension;

			// The static name must match in exact case. Timestamped names sort chronologically
			// because the stamp is fixed-width, largest unit first, after an equal prefix.
			return Mode switch
			{
				NotesFileNameMode.Static => documentNames.Where(name => name.Equals(staticFileName, StringComparison.Ordinal))
					.Order(StringComparer.Ordinal)
					.ToArray(),
				NotesFileNameMode.Timestamped => documentNames.Where(name => NotesFileName.IsTimestamped(name, prefix, extension))
					.Order(StringComparer.Ordinal) // equal timestamps are near-impossible (ms), and order doesn't matter then
					.ToArray(),
				_ => throw new ArgumentOutOfRangeException(nameof(Mode), Mode, "Unknown notes file name mode."),
			};
		}

		/// <summary>
		/// E. g. <c>Contacts_</c> for <c>Contacts.json</c> — the prefix is derived from the fixed
		/// name, so there's only one thing to configure.
		/// </summary>
		private string TimestampedPrefix
			=> $"{Path.GetFileNameWithoutExtension(StaticFileName)}_";

		/// <summary>The fixed name's extension (dot included), or <c>.json</c> if it has none.</summary>
		private string TimestampedExtension
		{
			get
			{
				// "Contacts.json" gives ".json", "Notes.txt" gives ".txt", and "Contacts" falls
				// back to ".json".
				var extension = Path.GetExtension(StaticFileName);

				return extension is { Length: > 0 } ? extension : ".json";
			}
		}

		/// <summary>
		/// The timestamped form reads "Contacts_*.json" for Contacts.json.
		/// </summary>
		public override string ToString()
			=> Mode is NotesFileNameMode.Static
				? StaticFileName
				: $"{TimestampedPrefix}*{TimestampedExtension}";
	}

	/// <summary>
	/// Validation and matching of "Contacts.json"-style file names.
	/// </summary>
	public static class NotesFileName
	{
		/// <summary>
		/// Matches timestamped names, with or without the fractional second.
		/// </summary>
		internal static Regex TimestampedPattern { get; } = new(
			@"^(?<prefix>.+_)(?<timestamp>\d{4}-\d{2}-\d{2}T\d{2}-\d{2}-\d{2})(?<fraction>\.\d+)?(?<extension>\.[^.]+)?$");

		/// <summary>
		/// This name is easy to sort chronologically; fractions compare correctly too.
		/// </summary>
		internal const string TimestampFormat = "yyyy-MM-dd'T'HH-mm-ss";

		/// <summary>
		/// Any case (see <see cref="NotesNaming.Select"/>), but exactly the extension (dot included), if given.
		/// </summary>
		internal static bool IsTimestamped(string name, string prefix, string extension)
		{
			// The greedy prefix group backtracks to the underscore just before the stamp, so
			// prefixes that hold underscores still match.
			var match = TimestampedPattern.Match(name);

			// The prefix must match exactly, case included.
			if (!match.Success || !match.Groups["prefix"].Value.Equals(prefix, StringComparison.Ordinal))
				return false;

			var extensionGroup = match.Groups["extension"];

			// A name with no extension also matches. Otherwise only the extension may differ in
			// case.
			return !extensionGroup.Success || extensionGroup.Value.Equals(extension, StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsValid(string fileName)
		{
			// "." and ".." are rejected because they name folders, not documents.
			if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or "..") return false;

			// Both slashes are checked explicitly because the invalid characters on Unix leave out
			// the backslash.
			return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
				&& fileName.IndexOfAny(['/', '\\']) < 0;
		}
	}
}
