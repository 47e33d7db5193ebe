/*
 * Maps a resrec folder URI to an owner id and a record path, and keeps each document as one cloud
 * record whose asset is the text encoded as UTF-8. Reads, deletes and writes first fetch the
 * folder's whole record list and find the record by name, then go through the engine's cloud
 * client, which is looked up again on each call. Any call the cloud refuses becomes an
 * InvalidOperationException that carries the cloud's reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FrooxEngine;
using MonkeyLoader.Logging;
using SkyFrost.Base;

namespace UriStorage.ResoniteCloud
{
	/// <summary>
	/// Folders of Resonite cloud records: <c>resrec:///&lt;owner id&gt;/&lt;folder path&gt;</c>. Each document is
	/// one record in that folder, holding the text as its asset, reached through the engine's cloud client.
	/// </summary>
	public sealed class ResoniteCloudStorageProvider(Func<Engine> engine, Logger logger) : IStorageProvider
	{
		public IReadOnlyList<string> Schemes => ["resrec"];

		public IStoredFolder Open(Uri folder)
		{
			var segments = Uri.UnescapeDataString(folder.AbsolutePath).Trim('/').Split('/', 2);
			return new CloudFolder(engine, logger, segments[0], segments.Length > 1 ? segments[1].Replace('/', '\\') : string.Empty);
		}

		sealed class CloudFolder(Func<Engine> engine, Logger logger, string ownerId, string path) : StoredFolder
		{
			SkyFrostInterface Cloud => (engine() ?? throw new InvalidOperationException("The engine isn't running, so the cloud can't be reached.")).Cloud;

			static T Check<T>(CloudResult<T> result) =>
				result.IsOK ? result.Entity! : throw new InvalidOperationException($"The cloud refused: {result.Content}");

			async Task<List<Record>> RecordsAsync() => Check(await Cloud.Records.GetRecords(ownerId, path).ConfigureAwait(false));

			/// <summary>
			/// If several records share a name, the first one in the returned list is used.
			/// </summary>
			async Task<Record?> RecordAsync(string name) => (await RecordsAsync().ConfigureAwait(false)).FirstOrDefault(record => record.Name == name);

			async Task<Record> FindAsync(string name) => await RecordAsync(name).ConfigureAwait(false)
				?? throw new InvalidOperationException($"There's no record \"{name}\" in {ownerId}:{path}.");

			public override async Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default) =>
				(await RecordsAsync().ConfigureAwait(false))
					.Select(record => new StorageEntry(record.Name, StorageEntryKind.File, new DateTimeOffset(record.LastModificationTime, TimeSpan.Zero)))
					.ToArray();

			protected override async Task<string> ReadAsync(string name, CancellationToken cancellationToken)
			{
				var record = await FindAsync(name).ConfigureAwait(false);
				return Encoding.UTF8.GetString(Check(await Cloud.Assets.GetAsset(record.AssetURI).ConfigureAwait(false)));
			}

			protected override async Task WriteAsync(string name, string text, CancellationToken cancellationToken)
			{
				// Reusing the existing RecordId makes the upsert replace that record instead of
				// adding a second record with the same name.
				var existing = await RecordAsync(name).ConfigureAwait(false);
				// The text is stored before the record is written, so a refused upload throws
				// before the record changes.
				var asset = Check(await Cloud.Assets.StoreAsset(Encoding.UTF8.GetBytes(text)).ConfigureAwait(false));
				Check(await Cloud.Records.UpsertRecord(new Record
				{
					RecordId = existing?.RecordId ?? "R-" + Guid.NewGuid(),
					OwnerId = ownerId,
					Path = path,
					Name = name,
					AssetURI = asset,
					LastModificationTime = DateTime.UtcNow
				}).ConfigureAwait(false));
				// The message is passed as a lambda, so the logger decides whether to build it.
				logger.Trace(() => $"{(existing is null ? "Created" : "Updated")} the record \"{name}\" in {ownerId}:{path}.");
			}

			protected override async Task DeleteAsync(string name, CancellationToken cancellationToken)
			{
				// A name with no matching record throws here, before any delete call is made.
				var record = await FindAsync(name).ConfigureAwait(false);
				Check(await Cloud.Records.DeleteRecord(ownerId, record.RecordId).ConfigureAwait(false));
			}
		}
	}
}
