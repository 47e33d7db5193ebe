using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FrooxEngine;
using HarmonyLib;
using MonkeyLoader;
using MonkeyLoader.Configuration;
using MonkeyLoader.Patching;
using MonkeyLoader.Resonite;
using MonkeyLoader.Resonite.Features.FrooxEngine;
using UriStorage;
using UriStorage.ResoniteCloud;
using Elements.Core;
using FrooxEngine.UIX;

namespace ContactNotes
{
    internal sealed class ContactNotesMonkey : ConfiguredResoniteMonkey<ContactNotesMonkey, ContactNotesConfig>
    {
        internal const int DialogSetupDelay = 1;

        private const float PanelSpacing = 0.5f;
        private const float TopSpacing = 1f;

        /// <summary>
        /// Every load, save and move goes through this, with whatever credentials are configured at the
        /// time. One instance is used for the session (as <see cref="System.Net.Http.HttpClient"/>
        /// advises); a change of the WebDAV settings recreates it rather than leaving the one built from
        /// the old credentials in place.
        /// </summary>
        private static readonly StorageProviders _storage = new(new IStorageProvider[]
        {
            new LocalFileStorageProvider(),
            new WebDavStorageProvider(CreateWebDavClient),
            new ResoniteCloudStorageProvider(() => Engine.Current, Logger)
        });

        /// <summary>Bounds the wait for queued writes on shutdown, so the game can't hang on this.</summary>
        private static readonly TimeSpan ShutdownFlushTimeout = TimeSpan.FromSeconds(10);

        private static TextField? _notesField;
        private static Text? _statusText;
        private static Slot? _notesSlot;
        private static RectTransform? _notesSpace;
        private static RectTransform? _sessionsSpace;
        private static Slot? _hintSlot;

        /// <summary>Whose notes are displayed, or <c>null</c> when no contact is selected.</summary>
        private static string? _focusedContactId;

        /// <summary>
        /// This is only true once SetupNotesUi has built the panel.
        /// </summary>
        private static bool _uiReady;
        private static System.Net.Http.HttpClient? _webDavClient;
        /// <summary>
        /// These hold what's in use, as opposed to what's configured, and are what a refused change
        /// is reverted to.
        /// </summary>
        private static Uri? _appliedSaveFolder;
        private static bool _appliedTimestamped;
        private static string _appliedFileName = ContactNotesConfig.DefaultFileName;

        internal static NotesService Notes { get; } = new();

        /// <summary>
        /// The folder and naming that are applied are recorded before any change handler is
        /// attached, so the first revert has something to go back to.
        /// </summary>
        protected override bool OnEngineInit()
        {
            var saveFolder = ConfigSection.EffectiveSaveFolder;
            _appliedSaveFolder = saveFolder;
            _appliedTimestamped = ConfigSection.TimestampedFiles.GetValue();
            _appliedFileName = ConfigSection.FileName.GetValue();
            Logger.Info(() => $"Using save folder \"{saveFolder}\" with {ConfigSection.Naming} naming.");
            return true;
        }

        protected override bool OnEngineReady()
        {
            ConfigSection.SaveFolder.Changed += OnSaveFolderChanged;
            ConfigSection.TimestampedFiles.Changed += OnNamingChanged;
            ConfigSection.FileName.Changed += OnNamingChanged;
            ContactNotesDeleteOldFiles.Attach();
            ConfigSection.NotesPanelShare.Changed += OnNotesPanelShareChanged;
            ConfigSection.WebDavUsername.Changed += OnWebDavCredentialsChanged;
            ConfigSection.WebDavPassword.Changed += OnWebDavCredentialsChanged;
            // This is set before the load starts, so the very first save already follows the
            // setting.
            Notes.PruneOlderDocuments = ConfigSection.DeleteOldFiles.GetValue();
            Notes.Changed += OnNotesChanged;
            LoadNotes();
            return base.OnEngineReady();
        }

        protected override IEnumerable<IFeaturePatch> GetFeaturePatches()
        {
            yield return new FeaturePatch<CoreEngine>(PatchCompatibility.HookOnly);
            yield return new FeaturePatch<DashMenu>(PatchCompatibility.Modification);
        }

        protected override bool OnShutdown(bool applicationExiting)
        {
            // When the application is exiting, the handlers are left attached, but queued writes
            // are still flushed in either case.
            if (!applicationExiting)
            {
                ConfigSection.SaveFolder.Changed -= OnSaveFolderChanged;
                ConfigSection.TimestampedFiles.Changed -= OnNamingChanged;
                ConfigSection.FileName.Changed -= OnNamingChanged;
                ContactNotesDeleteOldFiles.Detach();
                ConfigSection.NotesPanelShare.Changed -= OnNotesPanelShareChanged;
                ConfigSection.WebDavUsername.Changed -= OnWebDavCredentialsChanged;
                ConfigSection.WebDavPassword.Changed -= OnWebDavCredentialsChanged;
                Notes.Changed -= OnNotesChanged;
            }

            if (Notes.PendingCount > 0)
            {
                var flush = Notes.FlushAsync();
                var finished = flush.Wait(ShutdownFlushTimeout);

                // Result is only read when the wait finished, so a flush that timed out isn't
                // waited on a second time.
                if (!finished || !flush.Result)
                {
                    Logger.Error(() => finished
                        ? $"{Notes.PendingCount} notes save(s) couldn't be written on exit and may be lost. " + Notes.LastError
                        : $"{Notes.PendingCount} notes save(s) still queued after {ShutdownFlushTimeout.TotalSeconds:0}s; they may be lost. " + Notes.LastError);
                }
            }

            // The client is disposed only after the flush, since queued writes may still go
            // through it.
            _webDavClient?.Dispose();
            return base.OnShutdown(applicationExiting);
        }

        private static void LoadNotes()
        {
            // The folder is taken on the calling thread, before the load moves to a background
            // task.
            var folder = _appliedSaveFolder ?? ConfigSection.EffectiveSaveFolder;
            Task.Run(async () =>
            {
                Logger.Trace(() => $"Loading notes from {folder} with {ConfigSection.Naming} naming.");

                if (await Notes.LoadAsync(_storage.Create(folder), ConfigSection.Naming, folder).ConfigureAwait(false))
                    Logger.Info(() => $"Loaded {Notes.Document.Notes.Count} contact note(s) from {Notes.LoadDescription}.");
                else
                    Logger.Error(() => $"Failed to load notes from {folder}: {Notes.LastError}");

                // This runs whether the load succeeded or not, so that the panel shows either the
                // notes or the failure.
                OnNotesChanged();
            });
        }

        /// <summary>
        /// Throws away the notes in memory and reads them again. Asked for from the mod's settings.
        /// </summary>
        internal static void ReloadNotes()
        {
            Logger.Info(() => "Reloading notes from storage, on request.");

            Task.Run(async () =>
            {
                var folder = _appliedSaveFolder ?? ConfigSection.EffectiveSaveFolder;
                Logger.Trace(() => $"Reloading notes from {folder} with {ConfigSection.Naming} naming, " +
                    $"replacing the {Notes.Document.Notes.Count} note(s) in memory.");

                // On failure, the notes already in memory are kept, as the trace below reports.
                var ok = await Notes.RelocateAsync(_storage.Create(folder), ConfigSection.Naming, folder).ConfigureAwait(false);
                Logger.Trace(() => ok
                    ? $"Reloaded {Notes.Document.Notes.Count} note(s) from {folder}."
                    : $"Reloading from {folder} failed; {Notes.Document.Notes.Count} note(s) remain in memory.");

                OnNotesChanged();
                Notify(ok, $"Notes reloaded from storage: {Notes.Document.Notes.Count} contact note(s) from {Notes.LoadDescription}.",
                    "Couldn't reload the notes");
            });
        }

        /// <summary>
        /// Writes the notes in memory out to storage once, without waiting for the next change to
        /// trigger a save. Asked for from the mod's settings.
        /// </summary>
        internal static void SaveNotesNow()
        {
            Logger.Info(() => $"Saving notes to storage on request; {Notes.PendingCount} write(s) already queued.");

            Task.Run(async () =>
            {
                // The editor's text is stored first, so the forced save includes it.
                StoreFocusedContactNotes();
                // Make sure what's already queued is finished before writing the current state over it.
                await Notes.FlushAsync().ConfigureAwait(false);

                // The forced write happens only when the stored notes were read and the queued
                // writes succeeded; otherwise the failure is reported as it is.
                var succeeded = Notes.Status == NotesStatus.Ready;
                if (succeeded)
                {
                    Notes.Save(Notes.Document.Notes, force: true);
                    succeeded = await Notes.FlushAsync().ConfigureAwait(false);
                }

                OnNotesChanged();
                Notify(succeeded, "Notes saved to storage.", "Couldn't save the notes");
            });
        }

        private static void Notify(bool succeeded, string success, string failure)
        {
            // LastError may be null, in which case "no details" is shown instead.
            var outcome = succeeded ? success : failure + ": " + (Notes.LastError ?? "no details");
            Logger.Trace(() => outcome);
            ContactNotesNotifier.Show(outcome, succeeded);
        }

        /// <summary>
        /// The load and save run on another thread, and the UI may not be rebuilt from there, so the
        /// work is handed back to the Resonite world and applied on its frame update.
        /// </summary>
        private static void OnNotesChanged()
        {
            if (!_uiReady || _notesField is null)
                return;

            var world = _notesField.World;
            if (world is null)
                return;

            // The UI is updated right here when this thread is allowed to change the world; only
            // otherwise is it queued.
            if (world.CanCurrentThreadModify)
                ApplyNotesToUi();
            else
            {
                try
                {
                    // This throws, for example, when the world can't take the work anymore; only a
                    // warning is logged then.
                    world.RunSynchronously(ApplyNotesToUi);
                }
                catch (Exception ex)
                {
                    Logger.Warn(() => $"Couldn't update the notes panel:\n{ex}");
                }
            }
        }

        private static void ApplyNotesToUi()
        {
            if (!_uiReady || _notesField is null)
                return;

            // The editor and the status text are never shown together.
            _notesField.Slot.ActiveSelf = Notes.Status == NotesStatus.Ready;
            if (_statusText is not null)
                _statusText.Slot.ActiveSelf = Notes.Status != NotesStatus.Ready;

            if (Notes.Status != NotesStatus.Ready)
            {
                // The focus is cleared along with the field, so that a later
                // StoreFocusedContactNotes returns early instead of writing this blanked field
                // over the last contact's note.
                _focusedContactId = null;
                _notesField.TargetString = string.Empty;
                ToggleNoContact(true);
                if (_statusText is not null)
                    _statusText.Content.Value = DescribeStatus();
                return;
            }

            ShowFocusedContactNotes();
        }

        /// <summary>
        /// Ready and any other state give an empty text, which is hidden anyway while the notes are
        /// Ready.
        /// </summary>
        private static string DescribeStatus() => Notes.Status switch
        {
            NotesStatus.LoadFailed => $"Failed to load the notes:\n{Notes.LastError}\n\nRetry from the mod's settings.",
            NotesStatus.SaveFailed => $"Failed to save the notes:\n{Notes.LastError}",
            _ => string.Empty
        };

        private static void OnNamingChanged(object sender, IConfigKeyChangedEventArgs args)
        {
            // The mod's own revert of a refused switch isn't a switch.
            if (args.Label == "Revert")
                return;

            Logger.Trace(() => $"Naming changed; switching to {ConfigSection.Naming}, " +
                $"with {Notes.Document.Notes.Count} note(s) in memory.");
            _ = AdoptNamingAsync();
        }

        private static void OnNotesPanelShareChanged(object sender, ConfigKeyChangedEventArgs<float> args)
        {
            // A change without a value leaves the sizes as they are.
            if (args.HasValue)
                ApplyShare();
        }

        private static async Task AdoptNamingAsync()
        {
            // The edit in progress is stored first, so that it's carried over into the new naming.
            StoreFocusedContactNotes();
            if (!await Notes.AdoptNamingAsync(ConfigSection.Naming).ConfigureAwait(false))
            {
                Logger.Error(() => $"Couldn't switch how the notes are named: {Notes.LastError}");
                ContactNotesNotifier.Show($"Couldn't switch how the notes are named: {Notes.LastError}", false);
                RestoreNamingToggles();
                return;
            }

            // The applied naming is updated only after the switch succeeded, so a failed switch
            // reverts the settings to what's really in use.
            _appliedTimestamped = ConfigSection.TimestampedFiles.GetValue();
            _appliedFileName = ConfigSection.FileName.GetValue();

            Logger.Trace(() => $"Now using {(_appliedTimestamped ? "timestamped" : "static")} naming, " +
                $"with {Notes.Document.Notes.Count} note(s) in memory; the next save writes them.");

            // With no notes in memory, nothing is written, so no empty document is created under
            // the new naming.
            if (Notes.Document.Notes.Count > 0)
                SaveNotes();
        }

        /// <summary>
        /// Puts the timestamped files and file name settings back to the naming that's actually applied, for
        /// when that has to be undone because applying the change failed.
        /// </summary>
        private static void RestoreNamingToggles()
        {
            // The values are only set when they differ, which avoids raising Changed for nothing.
            // The "Revert" label makes OnNamingChanged ignore the change.
            if (ConfigSection.TimestampedFiles.GetValue() != _appliedTimestamped)
                ConfigSection.TimestampedFiles.SetValue(_appliedTimestamped, "Revert");
            if (ConfigSection.FileName.GetValue() != _appliedFileName)
                ConfigSection.FileName.SetValue(_appliedFileName, "Revert");
        }

        /// <summary>
        /// A folder typed on the settings page only applies on save; a reset of the setting applies it
        /// right away.
        /// </summary>
        private static void OnSaveFolderChanged(object sender, ConfigKeyChangedEventArgs<string> args)
        {
            if (!args.HasValue)
                return;

            if (args.Label == "Settings")
            {
                Logger.Debug(() => $"Save folder typed as \"{args.NewValue}\"; it applies on save.");
                return;
            }

            // Labels other than "Reset", among them the mod's own "Revert", don't apply the
            // folder.
            if (args.Label != "Reset")
                return;

            ApplyConfiguredSaveFolder();
        }

        /// <summary>
        /// Switches the notes to whatever folder is configured, moving the ones that were already kept
        /// there. Asked for from the mod's settings.
        /// </summary>
        internal static void ApplyConfiguredSaveFolder()
        {
            var requested = ContactNotesConfig.ParseSaveFolder(ConfigSection.SaveFolder.GetValue());
            if (requested is null)
            {
                // The typed value may be null, so it's turned into an empty string for the
                // message.
                var typed = ConfigSection.SaveFolder.GetValue() ?? string.Empty;
                var reason = $"\"{typed}\" isn't a location. Supported schemes: {string.Join(", ", _storage.SupportedSchemes)}.";
                Logger.Error(() => reason);
                ContactNotesNotifier.Show($"Can't use that save folder: {reason}", false);
                RestoreSaveFolder();
                return;
            }

            // This is the same folder as the one already in use, so there's nothing to move.
            if (requested == _appliedSaveFolder)
                return;

            // Building the storage can fail on its own, so it's built before anything else is touched.
            IStoredFolder destination;
            try
            {
                destination = _storage.Create(requested);
            }
            catch (Exception ex)
            {
                Logger.Error(() => $"Can't use {requested} for the notes: {ex.Message}");
                ContactNotesNotifier.Show($"Can't use \"{requested}\" for the notes: {ex.Message}", false);
                RestoreSaveFolder();
                return;
            }

            var previous = _appliedSaveFolder ?? ConfigSection.EffectiveSaveFolder;

            try
            {
                // The note being edited is stored in memory before anything moves, so what's carried
                // over is current.
                StoreFocusedContactNotes();

                // When there's nothing in memory to carry over, *look* in the new folder before deciding
                // that it's empty. Notes that are already there are what the switch is supposed to pick
                // up — remembering only the folder name and assuming an empty in-memory state makes the
                // next save overwrite them with an empty document.
                if (Notes.Document.Notes.Count == 0)
                {
                    // These calls block until the load or switch is done, so the applied folder is
                    // updated only afterwards, and their exceptions end up in the catch below.
                    if (!Notes.RelocateAsync(destination, ConfigSection.Naming, requested).GetAwaiter().GetResult())
                    {
                        // The folder the user typed isn't readable, so the notes are read back from where
                        // they were and stay there.
                        Notes.RelocateAsync(_storage.Create(previous), ConfigSection.Naming, previous).GetAwaiter().GetResult();
                        Logger.Error(() => $"Failed to read the notes from {requested}: {Notes.LastError}");
                        ContactNotesNotifier.Show($"Failed to switch to \"{requested}\": {Notes.LastError} The notes stay at {previous}.", false);
                        RestoreSaveFolder();
                        return;
                    }
                }
                else if (!Notes.SwitchToAsync(destination, ConfigSection.Naming, Notes.Document.Notes, requested).GetAwaiter().GetResult())
                {
                    // Putting the notes there didn't work, so they're kept in memory and the switch still
                    // goes through — they get retried on the next save.
                    Logger.Error(() => $"Couldn't write the notes to {requested}: {Notes.LastError}");
                    ContactNotesNotifier.Show($"Switched to \"{requested}\", but saving the notes there failed: {Notes.LastError} " +
                        "They're kept and will be retried.", false);
                }

                // The applied folder changes only once the notes were read there or a switch was
                // attempted. Every early return and the catch leave it on the previous folder,
                // which RestoreSaveFolder puts back.
                _appliedSaveFolder = requested;
            }
            catch (Exception ex)
            {
                Logger.Error(() => $"Failed to use {requested} for the notes:\n{ex}");
                ContactNotesNotifier.Show($"Failed to switch to \"{requested}\": {ex.Message} The notes stay at {Notes.Location}.", false);
                RestoreSaveFolder();
                return;
            }

            Logger.Trace(() => $"Switched to {requested} with {ConfigSection.Naming} naming; " +
                $"{Notes.Document.Notes.Count} note(s) in memory, which is what's used there.");

            OnNotesChanged();
        }

        private static void RestoreSaveFolder()
        {
            var appliedFolder = _appliedSaveFolder?.ToString() ?? ContactNotesConfig.DefaultSaveFolder;
            var configuredFolder = ConfigSection.SaveFolder.GetValue();
            // An identical value isn't set again, so no change event is raised for nothing. When
            // no folder has been applied, the default one is what's restored.
            if (string.Equals(configuredFolder, appliedFolder, StringComparison.Ordinal))
                return;

            Logger.Trace(() => $"Reverting the save folder from \"{configuredFolder}\" to \"{appliedFolder}\".");
            // The "Revert" label is neither "Settings" nor "Reset", so OnSaveFolderChanged ignores
            // it and no new switch starts.
            ConfigSection.SaveFolder.SetValue(appliedFolder, "Revert");
        }

        /// <summary>
        /// The client is built once and cached, and the credentials are read only when it's built,
        /// so a change of them takes effect only after ResetWebDavClient. The header is Basic auth,
        /// the UTF-8 bytes of "user:password" in Base64; "a:b", for example, is sent as "YTpi".
        /// </summary>
        private static System.Net.Http.HttpClient CreateWebDavClient() =>
            _webDavClient ??= new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30),
                DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(
                        Encoding.UTF8.GetBytes(ConfigSection.WebDavUsername.GetValue() + ":" + ConfigSection.WebDavPassword.GetValue())))
                }
            };

        private static void OnWebDavCredentialsChanged(object sender, IConfigKeyChangedEventArgs args)
        {
            // A value being loaded isn't a change of the credentials.
            if (args.Label == "Load")
                return;

            ResetWebDavClient();
            Logger.Info(() => "WebDAV credentials changed; the connection will be recreated.");
        }

        /// <summary>
        /// Drops the client, so the next request builds one with the current credentials, and then
        /// disposes the old one.
        /// </summary>
        private static void ResetWebDavClient()
        {
            // The field is cleared before the old client is disposed, so a request made in between
            // builds a new client with the current credentials instead of picking up the disposed
            // one. A failing dispose is only logged.
            var previous = _webDavClient;
            _webDavClient = null;
            try
            {
                previous?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warn(() => $"Couldn't dispose the old WebDAV client:\n{ex}");
            }
        }

        private static void SaveNotes()
        {
            // Nothing is written until the stored notes have been read successfully; otherwise an
            // unreadable folder would be overwritten with just this session's notes.
            if (Notes.Status != NotesStatus.Ready)
            {
                Logger.Trace(() => $"Not saving the notes, as their status is {Notes.Status}; {Notes.PendingCount} save(s) are queued.");
                return;
            }

            // The editor's text is stored before the pruning, so an emptied field removes its note
            // instead of being written.
            StoreFocusedContactNotes();
            PruneEmptyNotes();
            Notes.Save(Notes.Document.Notes);
        }

        /// <summary>
        /// Drops notes that only hold whitespace — which is what an emptied note field amounts to —
        /// rather than writing each one out as an empty string.
        /// </summary>
        private static void PruneEmptyNotes()
        {
            // The keys are copied out with ToArray before any Remove, since removing from the
            // dictionary while it's still being enumerated would throw. Count runs Remove on each
            // key and counts the ones that were actually removed.
            var removed = Notes.Document.Notes
                .Where(note => string.IsNullOrWhiteSpace(note.Value))
                .Select(note => note.Key)
                .ToArray()
                .Count(key => Notes.Document.Notes.Remove(key));

            if (removed > 0)
                Logger.Trace(() => $"Dropped {removed} note(s) that only held whitespace.");
        }

        /// <summary>
        /// Called when the dialog's selected contact changes: saves the note for the contact that's
        /// about to leave and shows the one for the contact that's arriving.
        /// </summary>
        internal static void UpdateFocusedContact(ContactsDialog dialog)
        {
            if (!_uiReady || _notesField is null)
                return;

            // The order matters: the editor's text is stored under the contact that's leaving
            // before the focus moves, or it would land on the arriving contact.
            SaveNotes();
            // A null contact means nothing is selected, and the hint is shown instead.
            _focusedContactId = dialog.SelectedContact?.ContactUserId;
            ShowFocusedContactNotes();
        }

        private static void ShowFocusedContactNotes()
        {
            if (!_uiReady || _notesField is null || Notes.Status != NotesStatus.Ready)
                return;

            ToggleNoContact(_focusedContactId is null);

            if (_focusedContactId is null)
            {
                _notesField.TargetString = string.Empty;
                return;
            }

            // For a contact without a note, the lookup leaves null, and the field is cleared.
            Notes.Document.Notes.TryGetValue(_focusedContactId, out var noteText);
            _notesField.TargetString = noteText ?? string.Empty;
        }

        /// <summary>
        /// Builds the notes panel in the contacts dialog, split off its sessions column, and shows the notes'
        /// state with the note of the contact that's selected.
        /// </summary>
        internal static void SetupNotesUi(ContactsDialog dialog)
        {
            // The dialog's sessions builder is read through Harmony's Traverse, by the field's
            // name.
            var sessionsUi = Traverse.Create(dialog).Field<UIBuilder>("sessionsUi").Value;
            LogLayout(sessionsUi.Root);

            // The slot is cleared in case this is a rebuilt dialog. SplitOffNotesSpace sets it
            // again only when the layout is the expected one.
            _sessionsSpace = null;
            _notesSpace = SplitOffNotesSpace(sessionsUi);

            var ui = new UIBuilder(_notesSpace.Slot);
            ui.VerticalLayout(PanelSpacing);
            _hintSlot = ui.Text(ContactNotesConfig.DefaultHintText).Slot;
            _statusText = ui.Text(string.Empty);
            _notesSlot = ui.Next("Notes");
            ui.NestInto(_notesSlot);
            _notesField = ui.TextField();

            // This is set only once the field exists. Until then, the change handler, focus
            // updates and ShowFocusedContactNotes all return early.
            _uiReady = true;
            ApplyShare();
            _focusedContactId = dialog.SelectedContact?.ContactUserId;
            ApplyNotesToUi();
        }

        /// <summary>
        /// Adds a slot for the notes next to the sessions column, so the notes can get a share of the
        /// space. For anything that doesn't look like what this expects, the notes just share the
        /// sessions column's area instead.
        /// </summary>
        private static RectTransform SplitOffNotesSpace(UIBuilder sessionsUi)
        {
            var sessionsContent = sessionsUi.Root.Parent; // has the Mask
            var sessionsSlot = sessionsContent?.Parent; // has the Image
            var dialogContent = sessionsSlot?.Parent; // mustn't have a VerticalLayout

            if (sessionsContent is null || sessionsSlot is null || dialogContent is null
                || sessionsContent.GetComponent<Mask>() is null
                || sessionsSlot.GetComponent<Image>() is null
                || dialogContent.GetComponent<VerticalLayout>() is not null)
            {
                Logger.Warn(() => "The sessions column isn't where it was expected, so the notes " +
                    "panel shares its area. Resizing may not work.");
                // When the notes are built inside the sessions root, _sessionsSpace stays null, so
                // ApplyShare leaves the sizes alone.
                return sessionsUi.Root.GetComponentOrAttach<RectTransform>();
            }

            var notesSlot = dialogContent.AddSlot("Notes");
            var notesSpace = notesSlot.GetComponentOrAttach<RectTransform>();
            _sessionsSpace = sessionsSlot.GetComponentOrAttach<RectTransform>();
            return notesSpace;
        }

        /// <summary>
        /// Splits the space between the notes at the top and the sessions below, by the configured share.
        /// </summary>
        private static void ApplyShare()
        {
            if (_notesSpace is null || _sessionsSpace is null)
                return;

            // The share is kept between 0.05 and 0.9. With 0.3, the notes get the top 30% (anchors
            // from 0.7 to 1) and the sessions the rest (0 to 0.7), so neither panel can disappear
            // entirely.
            var share = System.Math.Clamp(ConfigSection.NotesPanelShare.GetValue(), 0.05f, 0.9f);

            _notesSpace.AnchorMin.Value = new float2(0, 1 - share);
            _notesSpace.AnchorMax.Value = new float2(1, 1);
            // The notes' bottom edge is raised by PanelSpacing and their top edge lowered by
            // TopSpacing, leaving a gap above the sessions and below the dialog's top.
            _notesSpace.OffsetMin.Value = new float2(0, PanelSpacing);
            _notesSpace.OffsetMax.Value = new float2(0, -TopSpacing);

            _sessionsSpace.AnchorMin.Value = new float2(0, 0);
            _sessionsSpace.AnchorMax.Value = new float2(1, 1 - share);
            _sessionsSpace.OffsetMin.Value = float2.Zero;
            _sessionsSpace.OffsetMax.Value = float2.Zero;
        }

        /// <summary>
        /// Dumps the parent chain of the given slot with each slot's components, for debugging the layout.
        /// </summary>
        private static void LogLayout(Slot content)
        {
            for (var slot = content; slot is not null; slot = slot.Parent)
            {
                var components = string.Join(", ", slot.Components.Select(component => component.GetType().Name));
                Logger.Debug(() => $"Layout: {slot.Name} [{components}]");
            }
        }

        /// <summary>
        /// A newly selected contact shows the editor, while no contact at all shows the hint instead.
        /// </summary>
        private static void ToggleNoContact(bool noContact)
        {
            if (_notesSlot is not null)
                _notesSlot.ActiveSelf = !noContact;
            if (_hintSlot is not null)
                _hintSlot.ActiveSelf = noContact;
        }

        /// <summary>
        /// Stores whatever is in the editor against the currently focused contact, without saving.
        /// </summary>
        private static void StoreFocusedContactNotes()
        {
            // With no contact focused or no editor built, there's nothing to store.
            if (_focusedContactId is null || _notesField is null)
                return;

            // The save can happen on a background thread, so the field is read on its world's thread.
            var noteText = ReadNotesField();
            Notes.Document.Notes[_focusedContactId] = noteText ?? string.Empty;
            // An emptied field is no note, so it's neither carried nor counted as one.
            PruneEmptyNotes();
        }

        /// <summary>
        /// Reads the notes field's text, handing off to its world when this thread can't modify it.
        /// </summary>
        private static string? ReadNotesField()
        {
            var field = _notesField;
            var world = field?.World;
            if (field is null || world is null)
                return null;

            if (world.CanCurrentThreadModify)
                return field.TargetString;

            // This stays null when handing off to the world throws.
            string? text = null;

            try
            {
                var read = new TaskCompletionSource<string>();
                // The read is queued to the world's update, and Result blocks this thread until
                // the read has run.
                world.RunSynchronously(() => read.SetResult(field.TargetString));
                text = read.Task.Result;
            }
            catch (Exception ex)
            {
                Logger.Debug(() => $"Couldn't read the notes field:\n{ex}");
            }

            return text;
        }
    }
}
