/*
 * Serves folders on the local disk. Open turns a file URI, or a relative path resolved against the
 * current folder, into a LocalFolder that lists, reads, writes and deletes the documents in that
 * one directory by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UriStorage
{
	/// <summary>Local folders: <c>file://</c> URIs, and relative paths from the current folder.</summary>
	public sealed class LocalFileStorageProvider : IStorageProvider
	{
		public IReadOnlyList<string> Schemes => [Uri.UriSchemeFile];

		/// <summary>
		/// A relative path is resolved here, when Open is called, so changing the current folder
		/// later doesn't move a folder that is already open.
		/// </summary>
		public IStoredFolder Open(Uri folder) =>
			new LocalFolder(folder.IsAbsoluteUri ? folder.LocalPath : Path.GetFullPath(folder.OriginalString));

		sealed class LocalFolder(string path) : StoredFolder
		{
			/// <summary>
			/// A directory that doesn't exist lists as empty, and subfolders are listed along with
			/// files, as Folder entries.
			/// </summary>
			public override Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default) =>
				Task.FromResult<IReadOnlyList<IStorageEntry>>(!Directory.Exists(path) ? [] : new DirectoryInfo(path).EnumerateFileSystemInfos()
					.Select(info => new StorageEntry(info.Name, info is DirectoryInfo ? StorageEntryKind.Folder : StorageEntryKind.File,
						new DateTimeOffset(info.LastWriteTimeUtc)))
					.ToArray());

			protected override Task<string> ReadAsync(string name, CancellationToken cancellationToken) =>
				File.ReadAllTextAsync(Path.Combine(path, name), cancellationToken);

			protected override Task WriteAsync(string name, string text, CancellationToken cancellationToken)
			{
				// Creating the directory first means the first document written also creates its
				// folder.
				Directory.CreateDirectory(path);
				return File.WriteAllTextAsync(Path.Combine(path, name), text, cancellationToken);
			}

			protected override Task DeleteAsync(string name, CancellationToken cancellationToken)
			{
				File.Delete(Path.Combine(path, name));
				return Task.CompletedTask;
			}
		}
	}
}
