/*
 * Defines the mod's settings section: where contact notes are saved and under what name, whether
 * each save makes a new timestamped document and whether older ones are deleted, the notes panel's
 * height share, and WebDAV credentials. Naming and EffectiveSaveFolder turn the raw keys into the
 * values the notes code uses. Saving the section first calls
 * ContactNotesMonkey.ApplyConfiguredSaveFolder.
 */
using Elements.Core;
using MonkeyLoader.Configuration;
using MonkeyLoader.Resonite;
using MonkeyLoader.Resonite.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace ContactNotes
{
    public sealed class ContactNotesConfig : ConfigSection
    {
        public const string DefaultSaveFolder = "./ContactNotes";
        public const string DefaultFileName = "Contacts.json";
        public const string DefaultHintText = "Select a contact to write notes about them.\nNotes are saved to the folder configured above.";

        /// <summary>
        /// The value isn't checked here. ParseSaveFolder trims it and accepts relative or absolute
        /// URIs, so " ./notes " becomes the relative "./notes". Only blank values or ones
        /// Uri.TryCreate rejects become null, and EffectiveSaveFolder then falls back to the
        /// relative DefaultSaveFolder.
        /// </summary>
        public readonly DefiningConfigKey<string> SaveFolder = new(
            nameof(SaveFolder),
            "The folder the contact notes are stored in. Supports file:// (and relative paths), https:// WebDAV servers such as Nextcloud, and resrec:// folders.",
            () => DefaultSaveFolder);

        /// <summary>
        /// NotesFileName.IsValid checks new values, and Naming still swaps an empty or null value
        /// for DefaultFileName.
        /// </summary>
        public readonly DefiningConfigKey<string> FileName = new(
            nameof(FileName),
            "The name of the document the notes are stored in. When TimestampedFiles is enabled, its name without the extension is used as the prefix of the timestamped documents.",
            () => DefaultFileName,
            valueValidator: NotesFileName.IsValid);

        public readonly DefiningConfigKey<bool> TimestampedFiles = new(
            nameof(TimestampedFiles),
            "Whether to save every save as a new timestamped document, instead of overwriting one. Older documents are only deleted when DeleteOldFiles is enabled.",
            () => false);

        /// <summary>
        /// ContactNotesDeleteOldFiles handles changes to this key and deletes older documents as
        /// soon as it is switched on.
        /// </summary>
        public readonly DefiningConfigKey<bool> DeleteOldFiles = new(
            nameof(DeleteOldFiles),
            "Whether to delete the older documents after a newer one has been saved successfully. Only applies when TimestampedFiles is enabled.",
            () => false);

        /// <summary>
        /// The validator and the ConfigKeyRange use the same inclusive bounds, so 0.9 is accepted
        /// and 0.95 is rejected.
        /// </summary>
        public readonly DefiningConfigKey<float> NotesPanelShare = new(
            nameof(NotesPanelShare),
            "Fraction of the contacts dialog's height taken by the notes panel, from 0.05 to 0.9. Takes effect the next time the contacts dialog opens.",
            () => 0.25f,
            valueValidator: share => share is >= 0.05f and <= 0.9f)
        {
            new ConfigKeyRange<float>(0.05f, 0.9f)
        };

        public readonly DefiningConfigKey<string> WebDavUsername = new(
            nameof(WebDavUsername),
            "The username of the WebDAV account. For Nextcloud this is your username, not your email.",
            () => string.Empty);

        public readonly DefiningConfigKey<string> WebDavPassword = new(
            nameof(WebDavPassword),
            "The password or app password of the WebDAV account. Nextcloud needs an app password rather than the account password. Stored in plain text in the mod's config.",
            () => string.Empty);

        public override string Description => Assembly.GetExecutingAssembly().GetName().FullName;

        public override Version Version => Assembly.GetExecutingAssembly().GetName().Version!;

        public override string Id => GetType().Name;

        protected override void OnSave(JObject result, JsonSerializer jsonSerializer)
        {
            // This runs on every save of the section, before the base class writes the key values
            // into result.
            ContactNotesMonkey.ApplyConfiguredSaveFolder();
            base.OnSave(result, jsonSerializer);
        }

        /// <summary>Reads a configured save folder, nulling anything that isn't a usable URI.</summary>
        public static Uri? ParseSaveFolder(string? value) =>
            !string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value.Trim(), UriKind.RelativeOrAbsolute, out var uri)
                ? uri
                : null;

        /// <summary>The folder to store notes in, falling back to the default when the configured value is unusable.</summary>
        public Uri EffectiveSaveFolder =>
            ParseSaveFolder(SaveFolder.GetValue())
            ?? new Uri(DefaultSaveFolder, UriKind.RelativeOrAbsolute);

        /// <summary>The naming settings as one value, the way the notes engine takes them.</summary>
        public NotesNaming Naming
        {
            // The value is rebuilt from the current keys on every read, so changes to
            // TimestampedFiles or FileName show up on the next read.
            get
            {
                var mode = TimestampedFiles.GetValue()
                    ? NotesFileNameMode.Timestamped
                    : NotesFileNameMode.Static;
                var file = FileName.GetValue();
                // With TimestampedFiles on and FileName empty, this gives Timestamped mode with
                // "Contacts.json".
                return new NotesNaming(mode, file is { Length: > 0 } ? file : DefaultFileName);
            }
        }
    }
}
