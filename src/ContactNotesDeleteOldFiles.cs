/*
 * Keeps the notes engine's PruneOlderDocuments flag in step with DeleteOldFiles. When the setting
 * turns on, it saves pending notes and deletes older documents in the background.
 */
using MonkeyLoader.Configuration;
using MonkeyLoader.Patching;
using MonkeyLoader.Resonite;
using System.Threading.Tasks;

namespace ContactNotes
{
    /// <summary>
    /// Runs the <see cref="ContactNotesConfig.DeleteOldFiles"/> setting: when it's switched on,
    /// the already-saved documents' older siblings are deleted straight away, instead of at the
    /// next save.
    /// </summary>
    internal static class ContactNotesDeleteOldFiles
    {
        public static void Attach()
        {
            ContactNotesMonkey.ConfigSection.DeleteOldFiles.Changed += OnChanged;
        }

        public static void Detach()
        {
            ContactNotesMonkey.ConfigSection.DeleteOldFiles.Changed -= OnChanged;
        }

        static void OnChanged(object? sender, ConfigKeyChangedEventArgs<bool> args)
        {
            if (!args.HasValue) return;

            var notes = ContactNotesMonkey.Notes;
            // The flag is set for both on and off, before the early return, so it follows every
            // change.
            notes.PruneOlderDocuments = args.NewValue;
            ContactNotesMonkey.Logger.Trace(() => $"Deleting older documents is now {(args.NewValue ? "on" : "off")}.");

            if (!args.NewValue) return;
            ContactNotesMonkey.Logger.Trace(() => "Deleting the older documents now, as the setting was turned on.");
            // Runs on the thread pool so the change event returns without waiting for the save or
            // the deletion.
            Task.Run(async () =>
            {
                // Pending notes are saved first, before any older documents are deleted.
                if (notes.PendingCount > 0)
                    await notes.FlushAsync().ConfigureAwait(false);

                // Deletion runs only when the status is Ready or SaveFailed; any other status is
                // only logged.
                if (notes.Status is NotesStatus.Ready or NotesStatus.SaveFailed)
                {
                    var deleted = await notes.DeleteOlderDocumentsAsync().ConfigureAwait(false);
                    ContactNotesMonkey.Logger.Trace(() => deleted
                        ? "Older document cleanup finished."
                        : "Older documents were kept: " + notes.LastError);
                }
                else
                {
                    ContactNotesMonkey.Logger.Trace(() => $"Not deleting older documents while the notes are {notes.Status}.");
                }
            });
        }
    }
}
