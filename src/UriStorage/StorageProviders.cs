using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UriStorage
{
	public enum StorageEntryKind
	{
		File,
		Folder
	}

	/// <summary>A file or folder as a folder lists it.</summary>
	public interface IStorageEntry
	{
		string Name { get; }

		StorageEntryKind Kind { get; }

		DateTimeOffset? LastModified { get; }
	}

	public sealed record StorageEntry(string Name, StorageEntryKind Kind, DateTimeOffset? LastModified) : IStorageEntry;

	public interface IStoredFile
	{
		Task<string> ReadAsync(CancellationToken cancellationToken = default);

		Task WriteAsync(string text, CancellationToken cancellationToken = default);
	}

	/// <summary>
	/// A folder of text documents. A folder that doesn't exist yet lists as empty, and the first document
	/// written creates it.
	/// </summary>
	public interface IStoredFolder
	{
		Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default);

		IStoredFile OpenFile(IStorageEntry entry);

		Task CreateFileAsync(string name, string text, CancellationToken cancellationToken = default);

		Task DeleteAsync(IStorageEntry entry, CancellationToken cancellationToken = default);
	}

	/// <summary>Opens the folders of the URI schemes it names.</summary>
	public interface IStorageProvider
	{
		IReadOnlyList<string> Schemes { get; }

		IStoredFolder Open(Uri folder);
	}

	/// <summary>A folder whose documents are read, written and deleted by name.</summary>
	public abstract class StoredFolder : IStoredFolder
	{
		public abstract Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default);

		protected abstract Task<string> ReadAsync(string name, CancellationToken cancellationToken);

		protected abstract Task WriteAsync(string name, string text, CancellationToken cancellationToken);

		protected abstract Task DeleteAsync(string name, CancellationToken cancellationToken);

		public IStoredFile OpenFile(IStorageEntry entry) => new StoredFile(this, entry.Name);

		public Task CreateFileAsync(string name, string text, CancellationToken cancellationToken = default) =>
			WriteAsync(name, text, cancellationToken);

		public Task DeleteAsync(IStorageEntry entry, CancellationToken cancellationToken = default) =>
			DeleteAsync(entry.Name, cancellationToken);

		sealed class StoredFile(StoredFolder folder, string name) : IStoredFile
		{
			public Task<string> ReadAsync(CancellationToken cancellationToken = default) =>
				folder.ReadAsync(name, cancellationToken);

			public Task WriteAsync(string text, CancellationToken cancellationToken = default) =>
				folder.WriteAsync(name, text, cancellationToken);
		}
	}

	/// <summary>Picks the provider for a URI's scheme; a relative URI is a local path.</summary>
	public sealed class StorageProviders(IStorageProvider[] providers)
	{
		public IEnumerable<string> SupportedSchemes => providers.SelectMany(provider => provider.Schemes);

		/// <exception cref="NotSupportedException">No provider serves the URI's scheme.</exception>
		public IStoredFolder Create(Uri folder)
		{
			var scheme = folder.IsAbsoluteUri ? folder.Scheme : Uri.UriSchemeFile;
			var provider = providers.FirstOrDefault(provider => provider.Schemes.Contains(scheme))
				?? throw new NotSupportedException($"The scheme \"{scheme}\" isn't supported. Supported schemes: {string.Join(", ", SupportedSchemes)}.");
			return provider.Open(folder);
		}
	}
}
