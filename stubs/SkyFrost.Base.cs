// Stand-in for Resonite's cloud client (SkyFrost.Base). The cloud is the game's server, so this keeps the
// records and their assets in memory, for as long as the process runs.
using System.Security.Cryptography;

namespace SkyFrost.Base
{
    public sealed class Contact
    {
        public string ContactUserId { get; set; } = string.Empty;
    }

    public sealed class Record
    {
        public string RecordId { get; set; } = string.Empty;
        public string OwnerId { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AssetURI { get; set; } = string.Empty;
        public DateTime LastModificationTime { get; set; }
    }

    public sealed class CloudResult<T>(T? entity, string? error = null)
    {
        public bool IsOK => error is null;
        public T? Entity => entity;
        public string? Content => error;
    }

    public sealed class SkyFrostInterface
    {
        public RecordsManager Records { get; } = new();
        public AssetInterface Assets { get; } = new();
    }

    public sealed class RecordsManager
    {
        private readonly Dictionary<(string Owner, string Id), Record> _records = new();

        private static bool IsOwnerId(string ownerId) => ownerId.StartsWith("U-") || ownerId.StartsWith("G-");

        private Task<CloudResult<T>> Answer<T>(string ownerId, Func<T> action)
        {
            if (!IsOwnerId(ownerId))
                return Task.FromResult(new CloudResult<T>(default, $"Invalid owner id \"{ownerId}\"."));
            lock (_records)
                return Task.FromResult(new CloudResult<T>(action()));
        }

        public Task<CloudResult<List<Record>>> GetRecords(string ownerId, string path) => Answer(ownerId, () =>
            _records.Values.Where(record => record.OwnerId == ownerId && record.Path == path).ToList());

        public Task<CloudResult<Record>> UpsertRecord(Record record) => Answer(record.OwnerId, () =>
            _records[(record.OwnerId, record.RecordId)] = record);

        public Task<CloudResult<bool>> DeleteRecord(string ownerId, string recordId) => Answer(ownerId, () =>
            _records.Remove((ownerId, recordId)));
    }

    public sealed class AssetInterface
    {
        private readonly Dictionary<string, byte[]> _assets = new();

        public Task<CloudResult<string>> StoreAsset(byte[] data)
        {
            var uri = "resdb:///" + Convert.ToHexStringLower(SHA256.HashData(data));
            lock (_assets)
                _assets[uri] = data;
            return Task.FromResult(new CloudResult<string>(uri));
        }

        public Task<CloudResult<byte[]>> GetAsset(string uri)
        {
            lock (_assets)
                return Task.FromResult(_assets.TryGetValue(uri, out var data)
                    ? new CloudResult<byte[]>(data)
                    : new CloudResult<byte[]>(null, $"The asset {uri} doesn't exist."));
        }
    }
}
