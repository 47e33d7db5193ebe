/*
 * Reads, lists, writes and deletes text documents in one folder on a WebDAV server, filling in the
 * by-name methods of StoredFolder. Every request goes through SendAsync, which calls the client
 * factory again each time and turns a failed status into an HttpRequestException unless the caller
 * allows that status. Listing sends a PROPFIND of depth 1 and parses the DAV: XML reply. Writing
 * sends a PUT, and when the server answers 404 or 409 it sends MKCOL on the folder and then the
 * PUT again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace UriStorage
{
	/// <summary>
	/// Folders on a WebDAV server such as Nextcloud, over <c>https://</c> (or <c>http://</c>). The client is
	/// asked for on every request, so one recreated with other credentials is used from then on.
	/// </summary>
	public sealed class WebDavStorageProvider(Func<HttpClient> client) : IStorageProvider
	{
		public IReadOnlyList<string> Schemes => [Uri.UriSchemeHttps, Uri.UriSchemeHttp];

		public IStoredFolder Open(Uri folder) =>
			new WebDavFolder(client, folder.AbsoluteUri.EndsWith('/') ? folder : new Uri(folder.AbsoluteUri + "/"));

		sealed class WebDavFolder(Func<HttpClient> client, Uri folder) : StoredFolder
		{
			static readonly XNamespace Dav = "DAV:";
			static readonly HttpMethod PropFind = new("PROPFIND");
			static readonly HttpMethod MakeCollection = new("MKCOL");

			/// <summary>Sends a request, throwing with the server's status when it fails and isn't one of <paramref name="allowed"/>.</summary>
			async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, CancellationToken cancellationToken,
				HttpContent? content = null, params HttpStatusCode[] allowed)
			{
				using var request = new HttpRequestMessage(method, uri) { Content = content };
				// Depth 1 limits the listing to the folder and its direct children.
				if (method == PropFind)
					request.Headers.Add("Depth", "1");
				var response = await client().SendAsync(request, cancellationToken).ConfigureAwait(false);
				if (!response.IsSuccessStatusCode && !allowed.Contains(response.StatusCode))
				{
					response.Dispose();
					throw new HttpRequestException($"{method} {uri} failed: {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
				}
				return response;
			}

			/// <summary>
			/// Escaping keeps a name as one path segment, so "a b.txt" is sent as "a%20b.txt".
			/// </summary>
			Uri FileUri(string name) => new(folder, Uri.EscapeDataString(name));

			public override async Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default)
			{
				using var response = await SendAsync(PropFind, folder, cancellationToken, null, HttpStatusCode.NotFound).ConfigureAwait(false);
				if (response.StatusCode == HttpStatusCode.NotFound)
					return [];

				var listing = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
				// The server lists the folder itself among its children. Comparing unescaped paths
				// with their trailing slashes trimmed matches that entry and drops it, whether the
				// href is escaped or not.
				var self = Uri.UnescapeDataString(folder.AbsolutePath).TrimEnd('/');
				var entries = new List<IStorageEntry>();
				foreach (var item in listing.Descendants(Dav + "response"))
				{
					// Resolving the href against the folder handles both the absolute paths and
					// the full URLs that servers return.
					var path = Uri.UnescapeDataString(new Uri(folder, (string?)item.Element(Dav + "href")).AbsolutePath).TrimEnd('/');
					if (path == self)
						continue;

					var properties = item.Descendants(Dav + "prop").ToArray();
					// A response can hold several prop elements, one for each propstat status. The
					// first getlastmodified found is used, and the entry counts as a folder when
					// any prop has a collection resourcetype.
					var modified = properties.Select(prop => (string?)prop.Element(Dav + "getlastmodified")).FirstOrDefault(value => value is not null);
					// The name is the last path segment, so /dav/notes/a%20b.txt gives "a b.txt".
					entries.Add(new StorageEntry(path[(path.LastIndexOf('/') + 1)..],
						properties.Any(prop => prop.Element(Dav + "resourcetype")?.Element(Dav + "collection") is not null)
							? StorageEntryKind.Folder : StorageEntryKind.File,
						DateTimeOffset.TryParse(modified, out var time) ? time : null));
				}
				return entries;
			}

			protected override async Task<string> ReadAsync(string name, CancellationToken cancellationToken)
			{
				using var response = await SendAsync(HttpMethod.Get, FileUri(name), cancellationToken).ConfigureAwait(false);
				return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			}

			/// <summary>Puts the document, making the folder first when the server says it's missing.</summary>
			protected override async Task WriteAsync(string name, string text, CancellationToken cancellationToken)
			{
				// A 404 or 409 here is taken to mean the folder is missing, so it is returned
				// instead of thrown. The using block disposes this response before the MKCOL and
				// the second PUT, and any other failure throws.
				using (var response = await SendAsync(HttpMethod.Put, FileUri(name), cancellationToken, new StringContent(text),
					HttpStatusCode.NotFound, HttpStatusCode.Conflict).ConfigureAwait(false))
				{
					if (response.IsSuccessStatusCode)
						return;
				}

				(await SendAsync(MakeCollection, folder, cancellationToken).ConfigureAwait(false)).Dispose();
				(await SendAsync(HttpMethod.Put, FileUri(name), cancellationToken, new StringContent(text)).ConfigureAwait(false)).Dispose();
			}

			protected override async Task DeleteAsync(string name, CancellationToken cancellationToken) =>
				(await SendAsync(HttpMethod.Delete, FileUri(name), cancellationToken).ConfigureAwait(false)).Dispose();
		}
	}
}
