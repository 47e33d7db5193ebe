// Stand-in for MonkeyLoader's Resonite game pack: configured monkeys, the game features that patches declare,
// the settings data feed's building blocks, and the settings page that shows that feed.
using FrooxEngine;
using MonkeyLoader.Configuration;
using MonkeyLoader.Patching;

namespace MonkeyLoader.Resonite
{
    public abstract class ConfiguredResoniteMonkey<TMonkey, TConfig> : Monkey<TMonkey>
        where TMonkey : ConfiguredResoniteMonkey<TMonkey, TConfig>
        where TConfig : ConfigSection, new()
    {
        public static TConfig ConfigSection { get; private set; } = null!;

        internal override MonkeyLoader.Configuration.ConfigSection? Attach(Mod mod)
        {
            base.Attach(mod);
            return ConfigSection = new TConfig();
        }
    }
}

namespace MonkeyLoader.Resonite.Configuration
{
    /// <summary>The settings page's slider bounds, which a value must stay within.</summary>
    public sealed class ConfigKeyRange<T>(T min, T max) : IConfigKeyValidator<T> where T : IComparable<T>
    {
        public bool IsValid(T value) => value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
    }
}

namespace MonkeyLoader.Resonite.Features.FrooxEngine
{
    public sealed class CoreEngine
    {
    }

    public sealed class DashMenu
    {
    }
}

namespace MonkeyLoader.Resonite.DataFeeds
{
    public sealed class EnumerateDataFeedParameters<TDataFeed>(IReadOnlyList<string> path, IReadOnlyList<string> groupKeys)
    {
        public IReadOnlyList<string> Path => path;

        public IReadOnlyList<string> GroupKeys => groupKeys;

        public bool MovedUp { get; private set; }

        /// <summary>The page goes back up from the category that was clicked.</summary>
        public void MoveUpFromCategory() => MovedUp = true;
    }

    public interface IDataFeedBuildingBlock<TDataFeed>
    {
        int Priority { get; }

        IAsyncEnumerable<DataFeedItem> Apply(IAsyncEnumerable<DataFeedItem> current, EnumerateDataFeedParameters<TDataFeed> parameters);
    }

    public abstract class DataFeedBuildingBlockMonkey<TMonkey, TDataFeed> : Monkey<TMonkey>, IDataFeedBuildingBlock<TDataFeed>
        where TMonkey : DataFeedBuildingBlockMonkey<TMonkey, TDataFeed>
    {
        public abstract int Priority { get; }

        public abstract IAsyncEnumerable<DataFeedItem> Apply(IAsyncEnumerable<DataFeedItem> current,
            EnumerateDataFeedParameters<TDataFeed> parameters);
    }
}

namespace MonkeyLoader.Resonite.DataFeeds.Settings
{
    /// <summary>
    /// The settings page: lists the items of the settings data feed at a path, as MonkeyLoader provides them
    /// (the loaded mods, then a mod's config keys) and its building-block monkeys add to them, in
    /// <c>Priority</c> order. Opening a category's path is a click on it.
    /// </summary>
    public static class SettingsPage
    {
        /// <summary>Returns the path the page shows in the end, with its items.</summary>
        public static async Task<(IReadOnlyList<string> Path, List<DataFeedItem> Items)> OpenAsync(IReadOnlyList<string> path)
        {
            while (true)
            {
                var parameters = new EnumerateDataFeedParameters<SettingsDataFeed>(path, []);
                var items = BaseItems(path).ToAsyncEnumerable();
                foreach (var block in Mod.Loaded.SelectMany(mod => mod.Monkeys)
                    .OfType<IDataFeedBuildingBlock<SettingsDataFeed>>().OrderBy(block => block.Priority))
                    items = block.Apply(items, parameters);

                var list = await items.ToListAsync();
                if (!parameters.MovedUp)
                    return (path, list);
                path = path.Take(path.Count - 1).ToArray();
            }
        }

        private static IEnumerable<DataFeedItem> BaseItems(IReadOnlyList<string> path)
        {
            if (path is [nameof(MonkeyLoader)])
            {
                foreach (var mod in Mod.Loaded)
                    yield return Item(new DataFeedCategory(), mod.Id, mod.Id, path);
            }
            else if (path is [nameof(MonkeyLoader), var id] && Mod.Loaded.FirstOrDefault(mod => mod.Id == id) is { } mod)
            {
                foreach (var key in mod.ConfigSections.SelectMany(section => section.Keys))
                    yield return Item(new DataFeedItem(), key.Id, $"{key.Id}: {key.GetValue()}", path);
            }
        }

        private static DataFeedItem Item(DataFeedItem item, string key, string label, IReadOnlyList<string> path)
        {
            item.InitBase(key, path, [], label);
            return item;
        }
    }
}
