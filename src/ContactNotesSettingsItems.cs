using FrooxEngine;
using MonkeyLoader.Resonite.DataFeeds;
using MonkeyLoader.Resonite.DataFeeds.Settings;

namespace ContactNotes
{
	// Companion to `ContactNotesMonkey`: appends the notes actions to this mod's
	// `MonkeyLoader` settings folder (depth 2, or depth 3 "ConfigSections"). Clicking one of them
	// runs the action and moves back up one level.

	/// <summary>
	/// Settings actions at <c>MonkeyLoader → Contact Notes</c>: save or reload the notes now.
	/// </summary>
	internal sealed class ContactNotesSettingsItems : DataFeedBuildingBlockMonkey<ContactNotesSettingsItems, SettingsDataFeed>
	{
		/// <summary>
		/// These keys are the third path segment when one of the categories is clicked.
		/// </summary>
		internal const string SaveNowId = $"{nameof(ContactNotes)}.SaveNow";
		internal const string ReloadNowId = $"{nameof(ContactNotes)}.ReloadNow";

		public override int Priority => 350;

		public override IAsyncEnumerable<DataFeedItem> Apply(
			IAsyncEnumerable<DataFeedItem> current,
			EnumerateDataFeedParameters<SettingsDataFeed> parameters)
		{
			var path = parameters.Path;

			// Leaf click: run the action, complete the enumeration one level up so the
			// settings panel navigates back.
			if (path.Count == 3 && path[0] == nameof(MonkeyLoader) && path[1] == ContactNotesMonkey.Mod.Id
				&& path[2] is SaveNowId or ReloadNowId)
			{
				// With three segments, path[^1] is path[2], which is one of the two ids.
				if (path[^1] == SaveNowId)
					ContactNotesMonkey.SaveNotesNow();
				else
					ContactNotesMonkey.ReloadNotes();

				// The action runs every time this path is enumerated. Nothing is appended here,
				// and moving up sends the page back to the folder.
				parameters.MoveUpFromCategory();
				return current;
			}

			// Our folder (depth 2, or depth 3 "ConfigSections"): append our action categories.
			var shouldHandle = path.Count is 2 or 3
				&& path[0] == nameof(MonkeyLoader) && path[1] == ContactNotesMonkey.Mod.Id
				&& (path.Count is 2 || path[2] == "ConfigSections");

			if (!shouldHandle)
			{
				// Logs only within this mod's own folder, so other mods' paths stay quiet.
				if (path.Count >= 2 && path[0] == nameof(MonkeyLoader) && path[1] == ContactNotesMonkey.Mod.Id)
					ContactNotesMonkey.Logger.Debug(() => $"Not adding the notes actions at [{string.Join(" / ", path)}].");
				return current;
			}

			// The actions go after the items already in the feed.
			return current.Concat(EnumerateActions(path, parameters.GroupKeys).ToAsyncEnumerable());
		}

		private static IEnumerable<DataFeedItem> EnumerateActions(
			IReadOnlyList<string> path, IReadOnlyList<string> groupKeys)
		{
			// Action rows are categories, NOT buttons — MonkeyLoader's
			// DataFeedManager handles only `DataFeedCategory` clicks; a `DataFeedAction` row's
			// `Interacted` event has no handler, so it would be a dead control.
			yield return CreateCategory(SaveNowId, "Save notes manually", path, groupKeys);
			yield return CreateCategory(ReloadNowId, "Reload notes manually", path, groupKeys);
		}

		private static DataFeedItem CreateCategory(
			string itemKey, string name, IReadOnlyList<string> path, IReadOnlyList<string> groupKeys)
		{
			var item = new DataFeedCategory();
			item.InitBase(itemKey, path, groupKeys, name);
			return item;
		}
	}
}
