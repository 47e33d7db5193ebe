using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Elements.Core;
using MonkeyLoader.Logging;
using MonkeyLoader.Patching;
using UriStorage;

namespace ContactNotes
{
	/// <summary>
	/// Owns the contact notes document: what's in it, and what's been queued to be written out.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This is the part of the mod where data can be lost, so everything about it is defensive.
	/// <see cref="Document"/> is empty and <see cref="Status"/> stays <see cref="NotesStatus.LoadFailed"/>
	/// until <see cref="LoadAsync"/> has read the folder successfully, and the <see cref="ContactNotesMonkey"/>
	/// refuses to write while it isn't <see cref="NotesStatus.Ready"/> - a folder that produced nonsense
	/// must not be able to delete the user's notes.
	/// </para>
	/// <para>
	/// Writes are journaled: <see cref="Save"/> records what to write, immediately, and
	/// <see cref="FlushAsync"/> goes through the record. A failed write leaves the record where it is and
	/// the next save writes it again, so a transient failure can't lose an edit to disk.
	/// </para>
	/// <para>
	/// With the static naming, a save replaces the file it loaded rather than creating a new one,
	/// so the folder keeps holding one document instead of accumulating them. The file is found by
	/// listing the folder and matching names, never by addressing it by name: a renamed or replaced
	/// file would otherwise send the write somewhere else and create a second document beside the
	/// first.
	/// </para>
	/// <para>
	/// Older documents are only deleted while <see cref="PruneOlderDocuments"/> is set, which it isn't
	/// by default - an older document is where the previous day's notes went, and removing it
	/// unprompted would strand work the user can't see yet. Anyone who does want them gone turns that
	/// setting on in the mod settings.
	/// </para>
	/// </remarks>
	public sealed class NotesService
	{
		private static readonly Logger _logger = new(ContactNotesMonkey.Logger, nameof(NotesService));
		/// <summary>
		/// Kept in write order. Save keeps at most one entry per file name.
		/// </summary>
		readonly List<PendingSave> _pending = new();
		readonly HashSet<string> _storedFileNames = new(StringComparer.Ordinal);
		/// <summary>
		/// Guards _pending and _storedFileNames, which saves and flushes touch from different
		/// threads.
		/// </summary>
		readonly object _lock = new();
		readonly SemaphoreSlim _flushGate = new(1, 1);
		bool _loadFailureReported;
		bool _saveFailureReported;
		NotesNaming _naming = NotesNaming.Default;
		const int TraceNameLimit = 50;
		/// <summary>
		/// Null means nothing counts as stored, so the next save always writes.
		/// </summary>
		string? _storedContent;
		IStoredFolder? _folder;

		/// <summary>The notes as last written or loaded.</summary>
		public NotesDocument Document { get; private set; } = new();

		/// <summary>Whether saving and reloading are allowed right now. See <see cref="NotesStatus"/>.</summary>
		public NotesStatus Status { get; private set; } = NotesStatus.LoadFailed;

		/// <summary>Why the last load or save failed, as something to show the user.</summary>
		public string? LastError { get; private set; }

		/// <summary>Where the current notes were loaded from, for the settings panel.</summary>
		public Uri? Location { get; private set; }

		/// <summary>What was actually loaded, for the settings panel: which file, or that nothing was found.</summary>
		public string LoadDescription { get; private set; } = "nothing loaded yet";

		/// <summary>
		/// Whether writing the notes should delete older documents left beside the one being written. Off by
		/// default, since an older document holds the previous day's notes and removing it unprompted would
		/// strand work the user can't see.
		/// </summary>
		public bool PruneOlderDocuments { get; set; }

		/// <summary>Anything was loaded or another save was queued.</summary>
		public event Action? Changed;

		/// <summary>How many saves are queued and waiting to be written.</summary>
		public int PendingCount { get { lock (_lock) return _pending.Count; } }

		/// <summary>
		/// Loads the notes document from the folder the current user wants to be read from.
		/// </summary>
		/// <remarks>
		/// If no document matching the naming is found, the <see cref="Document"/> is cleared unless
		/// <paramref name="keepExistingWhenEmpty"/> is set, since a source that writes notes should find
		/// them there rather than to carry notes over; reading notes from another source does carry them
		/// over, because that source is the place that loses them.
		///
		/// A folder with no documents under this naming is read under the other naming before either of
		/// those is considered: the two namings are only two ways of writing the same notes.
		/// </remarks>
		public async Task<bool> LoadAsync(IStoredFolder folder, NotesNaming naming, Uri? location = null, CancellationToken cancellationToken = default, bool keepExistingWhenEmpty = false)
		{
			_folder = folder;
			_naming = naming;
			Location = location;
			// Starting a load keeps the save error, so a destination change by itself can't hide one.
			Status = NotesStatus.None;

			try {
				// Cleared before the listing, so names from a previous folder never decide whether
				// a save here replaces a file.
				lock (_lock) _storedFileNames.Clear();
				var entries = await folder.ListAsync(cancellationToken).ConfigureAwait(false);
				lock (_lock)
					foreach (var entry in entries.Where(entry => entry.Kind == StorageEntryKind.File))
						_storedFileNames.Add(entry.Name);

				TraceEntries("Loaded", location, entries);

				// The documents are sorted oldest first by their names sorting as the save order, falling
				// back to the time the folder reports them changed, so the newest is the one that sorts last.
				var documents = await ListDocumentsAsync(folder, naming, cancellationToken).ConfigureAwait(false);
				string? fileDescription;
				if (documents.Count == 0) {
					_logger.Trace(() => $"No documents under {naming} naming in {location}.");
					var other = await LoadUnderOtherNamingAsync(folder, naming, cancellationToken).ConfigureAwait(false);
					if (other is not null) {
						Document = other;
						fileDescription = $"the other naming, as none match {naming}";
						_logger.Trace(() => $"Took the {other.Notes.Count} note(s) from the other naming, since {naming} naming has none.");
					}
					else if (keepExistingWhenEmpty) {
						fileDescription = "kept from memory, as the folder has no documents";
						_logger.Trace(() => $"Keeping the {Document.Notes.Count} note(s) already in memory, as neither naming has documents in {location}.");
					}
					else {
						// Replacing the notes with nothing means the next save writes a document holding
						// no contacts. Say what's being discarded, since that's the notes the user may have
						// been about to type.
						if (Document.Notes.Count > 0)
							_logger.Trace(() => $"Discarding the {Document.Notes.Count} note(s) in memory, as neither naming has documents in {location}.");
						Document = new();
						fileDescription = $"neither naming matched in the folder, which has {_storedFileNames.Count} file(s)";
					}
				}
				else {
					TraceDocuments(documents, naming, location);

					// The last document is the newest, because the list is sorted oldest first.
					var entry = documents[^1];
					var content = await folder.OpenFile(entry).ReadAsync(cancellationToken).ConfigureAwait(false);
					Document = NotesDocument.Parse(content, out var summary);
					fileDescription = $"\"{entry.Name}\" ({content.Length} chars; {summary}), the newest of {documents.Count} document(s) under {naming} naming";
					_logger.Trace(() => $"Read {fileDescription}.");
				}

				LoadDescription = $"{fileDescription} in {location}";
				// What's already stored, as it'd be written: a save with the same notes is then skipped
				// rather than rewriting a document to add a timestamp, and any edit changes the comparison.
				// Notes that no document under this naming holds aren't stored yet, so the next save writes them.
				_storedContent = documents.Count == 0 && Document.Notes.Count > 0 ? null : new NotesDocument { Notes = Document.Notes }.Serialize();
				_logger.Trace(() => $"Using {Document.Notes.Count} note(s) from {LoadDescription}; {_storedFileNames.Count} file(s) known in the folder.");

				// Ready is set only after every step above succeeded. Any throw leaves LoadFailed.
				Status = NotesStatus.Ready;
				LastError = null;
				_loadFailureReported = false;
				Changed?.Invoke();
				return true;
			}
			catch (Exception ex) {
				Status = NotesStatus.LoadFailed;
				LastError = ex.Message;
				// After a failure there's no file to name, so the description gives only the
				// location and naming.
				LoadDescription = $"{location} under {naming} naming";
				_logger.Error(() => $"Failed to read the notes from {location} under {naming} naming; {_storedFileNames.Count} file(s) were known:\n{ex}");
				// Reported once. The flag is reset by the next load that succeeds.
				if (!_loadFailureReported) {
					_loadFailureReported = true;
					ContactNotesNotifier.Show($"Couldn't load the notes: {ex.Message}", false);
				}
				Changed?.Invoke();
				return false;
			}
		}

		/// <summary>
		/// Queues a document to be written and writes the queue when it can.
		/// </summary>
		public void Save(Dictionary<string, string> notes, bool force = false)
		{
			// Saves before a folder is loaded are discarded, not queued for later.
			if (_folder is null) {
				_logger.Trace(() => $"Not saving {notes.Count} note(s): no folder has been loaded yet.");
				return;
			}

			var content = new NotesDocument { Notes = notes }.Serialize();
			// Writing the same notes again would write a new document only to add a timestamp, so an
			// unchanged save is skipped unless it's forced.
			if (!force && content == _storedContent) {
				_logger.Trace(() => $"Not saving {notes.Count} note(s): they match what's already stored.");
				return;
			}

			string fileName;
			bool replace;
			lock (_lock) {
				// A queued save is reused only if its name is still what the naming produces for
				// the time it was queued. Otherwise the save gets a name for now.
				var queued = _pending.FindIndex(save => save.FileName == _naming.Create(save.SavedAt));
				// Overwriting the document the notes were loaded from keeps the folder at one document;
				// anything else gets a new one.
				fileName = queued >= 0 ? _pending[queued].FileName : _naming.Create(DateTime.Now);
				// Only a static name already seen in the folder is written in place. Timestamped
				// saves, and static ones not yet in the folder, create a file.
				replace = _naming.Mode == NotesFileNameMode.Static && _storedFileNames.Contains(fileName);

				// A retry of the same document replaces the queued content rather than being written
				// twice, and keeps the document's timestamp so it's still the newest on disk.
				_pending.RemoveAll(save => save.FileName == fileName);
				_pending.Add(new(fileName, content, replace, DateTime.Now));
			}

			_logger.Trace(() => $"Queued {(replace ? "an update of" : "a new")} {fileName} with {notes.Count} note(s) " +
				$"({content.Length} chars); {PendingCount} save(s) pending.");
			// Not awaited: the game thread shouldn't wait on the file server for a save to happen.
			_ = FlushAsync();
		}

		/// <summary>
		/// Writes the queued documents.
		/// </summary>
		/// <remarks>
		/// A failed write keeps the whole queue, in order, so the next flush writes it again. Without that,
		/// a write that failed would look saved because the change buffer has already been cleared.
		/// </remarks>
		public async Task<bool> FlushAsync(CancellationToken cancellationToken = default)
		{
			// With no folder, nothing can be queued, so there's nothing to fail.
			if (_folder is null)
				return true;

			// One flush at a time. Save starts a flush without awaiting it, so overlapping saves
			// wait here instead of writing the same queue twice.
			await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
			// Taken after the gate, so the finally raises Changed only when this flush moved the
			// status.
			var status = Status;
			try {
				while (true) {
					PendingSave? save;
					lock (_lock) {
						if (_pending.Count == 0)
							break;
						// The head is read without being taken off. It leaves the queue only after
						// its write succeeds, so a throw leaves it first in line for the next
						// flush.
						save = _pending[0];
					}

					if (save.Replace) {
						var entry = await FindEntryAsync(save.FileName, cancellationToken).ConfigureAwait(false);
						await _folder.OpenFile(entry).WriteAsync(save.Content, cancellationToken).ConfigureAwait(false);
					}
					else {
						await _folder.CreateFileAsync(save.FileName, save.Content, cancellationToken).ConfigureAwait(false);
						// Recorded so a later static save of this name updates the file instead of
						// creating another.
						lock (_lock) _storedFileNames.Add(save.FileName);
					}

					int left;
					lock (_lock) {
						// This entry is removed, not whatever heads the queue now: a Save during
						// the write may have replaced it with newer content for the same file, and
						// that newer entry stays queued and is written next.
						_pending.Remove(save);
						left = _pending.Count;
					}

					// Advanced after each write, so a later Save with the same notes is skipped as
					// already stored.
					_storedContent = save.Content;
					_logger.Trace(() => $"Wrote {save.FileName} ({save.Content.Length} chars) as " +
						$"{(save.Replace ? "an update" : "a new document")}; {left} save(s) left.");
				}

				// Only a save failure is cleared here. A load failure or a load in progress keeps
				// its status even when the queue empties.
				if (Status == NotesStatus.SaveFailed) {
					Status = NotesStatus.Ready;
					_saveFailureReported = false;
					LastError = null;
					_logger.Info(() => "Queued saves have been written; the save error is cleared.");
				}

				// Older documents are only deleted once nothing is queued, and never unless
				// PruneOlderDocuments is on: deleting an older document takes the previous day's notes
				// with it, and the user ought to decide when that's wanted.
				bool pending;
				lock (_lock) pending = _pending.Count > 0;
				if (pending)
					_logger.Trace(() => "Not deleting older documents while saves are still queued.");
				else if (!PruneOlderDocuments) {
					_logger.Trace(() => "Not deleting older documents; that setting is off.");
					_logger.Trace(() => "Enable DeleteOldFiles in the settings to delete them.");
				}
				else
					await DeleteOlderDocumentsAsync(cancellationToken).ConfigureAwait(false);
				return true;
			}
			catch (Exception ex) {
				Status = NotesStatus.SaveFailed;
				LastError = ex.Message;
				// The pending record is untouched, so the next save attempt writes the same content.
				_logger.Error(() => $"Failed to write {PendingCount} queued save(s):\n{ex}");
				// Reported once. The flag is reset only by a flush that empties the queue, so
				// repeated retries don't repeat the message.
				if (!_saveFailureReported) {
					_saveFailureReported = true;
					ContactNotesNotifier.Show($"Couldn't save the notes: {ex.Message} They're kept and will be retried.", false);
				}
				return false;
			}
			finally {
				// Released before Changed is raised, so a handler that saves starts its flush
				// without queueing behind this one.
				_flushGate.Release();
				// Only a changed status is news: the notes are as they were, and a note being typed stays as it is.
				if (Status != status)
					Changed?.Invoke();
			}
		}

		/// <summary>
		/// Reads the newest document saved under the other naming, for when this folder was written that way.
		/// </summary>
		/// <remarks>
		/// A folder that holds both yields the document under the naming asked for; only one with none of it
		/// falls back here.
		/// </remarks>
		static async Task<NotesDocument?> LoadUnderOtherNamingAsync(IStoredFolder folder, NotesNaming naming, CancellationToken cancellationToken)
		{
			// Only the mode flips. The static file name is kept, so both namings refer to the same
			// file name.
			var other = naming.Mode == NotesFileNameMode.Timestamped
				? new NotesNaming(NotesFileNameMode.Static, naming.StaticFileName)
				: new NotesNaming(NotesFileNameMode.Timestamped, naming.StaticFileName);
			var documents = await ListDocumentsAsync(folder, other, cancellationToken).ConfigureAwait(false);

			_logger.Trace(() => $"{documents.Count} document(s) under {other} naming in {folder}.");
			if (documents.Count == 0)
				return null;

			var entry = documents[^1];
			var content = await folder.OpenFile(entry).ReadAsync(cancellationToken).ConfigureAwait(false);
			var document = NotesDocument.Parse(content, out var summary);
			_logger.Trace(() => $"Read {entry.Name} ({content.Length} chars, {summary}) under {other} naming.");
			return document;
		}

		async Task<IStorageEntry> FindEntryAsync(string fileName, CancellationToken cancellationToken)
		{
			if (_folder is null)
				throw new IOException("There's no folder to write to.");

			// Matched from a fresh listing, not addressed by name: if the file was renamed or replaced
			// since the load, the stored name is no longer where the document is, and writing to it
			// directly would make a second document appear beside the first.
			var entries = await _folder.ListAsync(cancellationToken).ConfigureAwait(false);
			// An exact, case-sensitive match against a fresh listing. Folders with that name are
			// ignored.
			return entries.FirstOrDefault(entry => entry.Kind == StorageEntryKind.File && entry.Name == fileName)
				?? throw new IOException($"The notes document {fileName} is no longer in the folder.");
		}

		/// <summary>
		/// Shows the files and folders a listing returned.
		/// Trace-level: a folder with many documents would otherwise make every load a wall of text.
		/// </summary>
		static void TraceEntries(string action, Uri? folder, IReadOnlyList<IStorageEntry> entries)
		{
			// Returns before building any strings when trace logging is off, since listing every
			// name is wasted work otherwise.
			if (!_logger.ShouldLog(LoggingLevel.Trace))
				return;

			// For example, 73 files list the first 50 names followed by "and 23 more file(s)".
			int files = entries.Count(entry => entry.Kind == StorageEntryKind.File);
			int folders = entries.Count(entry => entry.Kind == StorageEntryKind.Folder);
			var names = string.Join(", ", entries.Where(entry => entry.Kind == StorageEntryKind.File)
				.Take(TraceNameLimit).Select(entry => $"\"{entry.Name}\" ({entry.LastModified?.ToString("u") ?? "no time"})"));
			var more = files > TraceNameLimit ? $" and {files - TraceNameLimit} more file(s)" : "";

			_logger.Trace(() => $"{action} {entries.Count} entr{(entries.Count == 1 ? "y" : "ies")} from {folder}: " +
				$"{files} file(s), {folders} folder(s)" + (files > 0 ? $"; files: {names}{more}." : "."));
		}

		static void TraceDocuments(IReadOnlyList<IStorageEntry> documents, NotesNaming naming, Uri? folder)
		{
			if (!_logger.ShouldLog(LoggingLevel.Trace))
				return;

			var listed = string.Join(", ", documents.Select(document =>
				$"\"{document.Name}\" ({document.LastModified?.ToString("u") ?? "no time"})"));
			_logger.Trace(() => $"{documents.Count} document(s) match {naming} naming in {folder}: {listed}. " +
				$"The newest is \"{documents[^1].Name}\".");
		}

		/// <summary>
		/// Lists the folder's documents under the given naming, oldest first by save order.
		/// </summary>
		/// <remarks>
		/// A timestamped name sorts as its save order, which is also what distinguishes two saved the same
		/// minute; the modification time is the fallback for names that sort alike.
		/// </remarks>
		static async Task<IReadOnlyList<IStorageEntry>> ListDocumentsAsync(IStoredFolder folder, NotesNaming naming, CancellationToken cancellationToken,
			Func<NotesNaming, IEnumerable<string>, IReadOnlyList<string>>? select = null)
		{
			var entries = await folder.ListAsync(cancellationToken).ConfigureAwait(false);
			// Matched case-sensitively, like the names themselves.
			var names = select is null ? naming.Select(entries.Where(entry => entry.Kind == StorageEntryKind.File).Select(entry => entry.Name))
				: select(naming, entries.Where(entry => entry.Kind == StorageEntryKind.File).Select(entry => entry.Name));
			// Names are mapped back to file entries, and names with no file entry are dropped.
			// They sort ordinally by NameOrder. Ties fall back to modification time, with no time
			// sorting as oldest, so the last entry is the newest.
			return names.Select(name => entries.FirstOrDefault(entry => entry.Kind == StorageEntryKind.File && entry.Name == name))
				.Where(entry => entry is not null).Select(entry => entry!)
				.OrderBy(document => NameOrder(document.Name), StringComparer.Ordinal)
				.ThenBy(document => document.LastModified ?? DateTimeOffset.MinValue)
				.ToArray();
		}

		/// <summary>
		/// Which of the files named match <paramref name="naming"/>, in the order to save the documents in.
		/// </summary>
		static IReadOnlyList<string> SelectLikeDocuments(NotesNaming naming, IEnumerable<string> names)
		{
			if (naming.Mode != NotesFileNameMode.Timestamped)
				return naming.Select(names);

			// The epoch is arbitrary. The sample name is used only for the extension the naming
			// appends.
			var sample = naming.Create(DateTime.UnixEpoch);
			var extension = Path.GetExtension(sample);
			// A name counts if it matches as it is, with the naming's extension added, or with
			// that extension (in any case) removed. Copies whose extension was changed or dropped
			// are therefore still found for deletion.
			return names
				.Where(name => naming.Select(new[] { name }).Count > 0
					|| naming.Select(new[] { name + extension }).Count > 0
					|| (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && naming.Select(new[] { name[..^extension.Length] }).Count > 0))
				.Order(StringComparer.Ordinal)
				.ToArray();
		}

		/// <summary>
		/// What a document's name is sorted by: the part before the extension of a timestamped name.
		/// </summary>
		static string NameOrder(string name)
		{
			// Names that aren't timestamped sort by their whole name.
			var stamp = NotesFileName.TimestampedPattern.Match(name);
			if (!stamp.Success)
				return name;
			var extension = stamp.Groups["extension"];
			// The extension is left out of the order so that a timestamped name sorts by its stamp
			// alone, whatever extension follows it.
			return extension.Success ? name[..extension.Index] : name;
		}

		/// <summary>
		/// Deletes the folder's other notes documents, keeping the newest one.
		/// </summary>
		public async Task<bool> DeleteOlderDocumentsAsync(CancellationToken cancellationToken = default)
		{
			if (_folder is null) {
				_logger.Trace(() => "No folder to delete older documents from.");
				return false;
			}

			// Static naming keeps a single file that's overwritten, so there's nothing older to
			// remove. This still counts as success.
			if (_naming.Mode == NotesFileNameMode.Static) {
				_logger.Trace(() => $"Not deleting older documents: {_naming} naming keeps one document, which is replaced.");
				return true;
			}

			_logger.Trace(() => $"Looking for older {_naming} documents to delete in {Location}.");
			try {
				var documents = await ListDocumentsAsync(_folder, _naming, cancellationToken, SelectLikeDocuments).ConfigureAwait(false);
				_logger.Trace(() => $"{documents.Count} {_naming} document(s) found to delete all but the newest of.");

				int deleted = 0;
				// All but the last, which is the newest. One document or none means nothing is
				// deleted.
				foreach (var older in documents.Take(documents.Count - 1)) {
					try {
						await _folder.DeleteAsync(older).ConfigureAwait(false);
						deleted++;
						// Forgotten only once it's actually deleted. A file that failed to delete
						// stays known.
						lock (_lock) _storedFileNames.Remove(older.Name);
					}
					catch (Exception ex) {
						// One that can't be deleted right now costs nothing but tidiness.
						_logger.Error(() => $"Couldn't delete the older notes document {older.Name}: {ex.Message}");
					}
				}

				if (deleted > 0)
					_logger.Info(() => $"Deleted {deleted} of {documents.Count - 1} older {_naming} document(s); kept \"{documents[^1].Name}\".");
				return true;
			}
			catch (Exception ex) {
				// Best-effort: leaving an old document behind never loses anything.
				_logger.Error(() => $"Failed to list the older documents to delete in {Location}:\n{ex}");
				return false;
			}
		}

		/// <summary>
		/// Switches from the naming that's in use to the other one, even when the wanted document is old.
		/// </summary>
		/// <remarks>
		/// The newest document the naming recognises is read so the switched-to naming saves on top of
		/// what's there. If notes are already loaded and the folder already has notes under the new naming,
		/// the switch is refused, since one set would replace the other.
		/// </remarks>
		public async Task<bool> AdoptNamingAsync(NotesNaming naming, CancellationToken cancellationToken = default)
		{
			// Notes that couldn't be loaded stay unloaded: the naming is what the next load reads under.
			if (_folder is null || Status == NotesStatus.LoadFailed) {
				// Only the naming changes. The document stays as it is, and the next load reads
				// under this naming.
				_naming = naming;
				return true;
			}

			try {
				var documents = await ListDocumentsAsync(_folder, naming, cancellationToken).ConfigureAwait(false);
				var from = _naming.ToString();
				if (documents.Count > 0) {
					// What's there is the newest of them - the one the naming saves to anyway - which
					// isn't necessarily what's loaded.
					_logger.Trace(() => $"{documents.Count} document(s) already exist under {naming} naming " +
						$"in {Location}; switching from {from}.");
					// Refused only when both sides have notes. Nothing is changed, but Changed
					// still fires from the finally.
					if (Document.Notes.Count > 0) {
						LastError = $"The folder already has notes under {naming}, and there are {Document.Notes.Count} contact notes loaded " +
							$"from {_naming}. Switching would replace one set with the other.";
						return false;
					}
					var entry = documents[^1];
					var content = await _folder.OpenFile(entry).ReadAsync(cancellationToken).ConfigureAwait(false);
					Document = NotesDocument.Parse(content, out var summary);
					_logger.Trace(() => $"Read {documents[^1].Name} ({content.Length} chars, {summary}) under {naming} naming.");
				}
				else {
					_logger.Trace(() => $"Nothing under {naming} naming in {Location}; keeping the {Document.Notes.Count} note(s) in memory.");
				}

				_naming = naming;
				Status = NotesStatus.Ready;
				LastError = null;
				// The stored content belongs to the file that was just found or has been declared of no
				// consequence, so the next save writes rather than deciding the document already matches.
				_storedContent = null;
				return true;
			}
			catch (Exception ex) {
				// Marked as a save failure, so the next flush that empties the queue returns the
				// status to Ready.
				Status = NotesStatus.SaveFailed;
				LastError = ex.Message;
				_logger.Error(() => $"Couldn't check {Location} under {naming} naming:\n{ex}");
				return false;
			}
			finally {
				Changed?.Invoke();
			}
		}

		/// <summary>
		/// Points the service at a different folder and naming, carrying <see cref="Document"/> wherever it
		/// was loaded from, and adopting the result of the load - which keeps the notes when the folder has
		/// no documents under the new naming.
		/// </summary>
		/// <remarks>
		/// What was queued for the old folder is dropped rather than carried along: it was queued for a
		/// destination the user has since chosen away from, and the notes themselves are what matters.
		/// </remarks>
		public async Task<bool> RelocateAsync(IStoredFolder folder, NotesNaming naming, Uri? location = null, CancellationToken cancellationToken = default)
		{
			int dropped;
			lock (_lock) {
				// Cleared before the load, so a flush started during the load has nothing from the
				// old folder to write.
				dropped = _pending.Count;
				_pending.Clear();
			}
			_logger.Trace(() => $"{(dropped > 0 ? $"Dropped {dropped} queued save(s) for {Location}; " : "")}" +
				$"moving to {location} with {naming} naming, carrying {Document.Notes.Count} note(s).");
			// Keeping the notes when empty is what carries them to a folder with no documents
			// under the new naming.
			return await LoadAsync(folder, naming, location, cancellationToken, keepExistingWhenEmpty: true).ConfigureAwait(false);
		}

		/// <summary>
		/// Moves the notes to a different folder and naming at once, notes included.
		/// </summary>
		/// <remarks>
		/// The folder is listed first, before anything in it is written, so a destination that can't be
		/// listed fails while the user is still deciding where the notes go.
		/// </remarks>
		public async Task<bool> SwitchToAsync(IStoredFolder folder, NotesNaming naming, Dictionary<string, string> notes, Uri? location = null, CancellationToken cancellationToken = default)
		{
			int dropped;
			lock (_lock) {
				// Nothing changed yet, so a failed attempt leaves the queue - and from it the status -
				// exactly as the switch found them.
				dropped = _pending.Count;
			}
			_logger.Trace(() => $"{(dropped > 0 ? $"Dropped {dropped} queued save(s) for the old folder; " : "")}" +
				$"switching to {location} with {naming} naming, writing {notes.Count} note(s).");
			try {
				// The listing's result is unused. It's a probe, and its exception is rethrown to
				// the caller instead of being turned into false.
				await ListDocumentsAsync(folder, naming, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) {
				_logger.Error(() => $"Couldn't list {location} before writing the notes: {ex.Message}");
				throw;
			}
			lock (_lock) _pending.Clear();
			// Loaded without keeping notes, and then Document is overwritten with the given notes
			// anyway. The load is there for its folder, naming, file list and status.
			if (!await LoadAsync(folder, naming, location, cancellationToken).ConfigureAwait(false))
				return false;
			Document = new NotesDocument { Notes = notes };
			// Forced because the load may have set the stored content to exactly these notes,
			// which would make an ordinary save do nothing.
			Save(notes, force: true);
			if (!await FlushAsync(cancellationToken).ConfigureAwait(false))
				return false;
			// Reloads from the folder just written to, so Document, the stored content and the
			// load description all come from the newly written document.
			return await RelocateAsync(folder, naming, location, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Changes only the naming. Nothing is reloaded, and the stored content and queue are left
		/// as they are.
		/// </summary>
		public void UpdateNaming(NotesNaming naming) => _naming = naming;
	}
}
