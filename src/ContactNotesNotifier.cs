/*
 * Shows a toast in the notification panel, green when an action succeeded and red when it failed.
 * The private titled overload is looked up once. When that overload is missing, the public
 * untitled call is used instead, and when no panel is running, only a warning is logged.
 */
using Elements.Core;
using FrooxEngine;
using System.Reflection;

namespace ContactNotes
{
	internal static class ContactNotesNotifier
	{
		// The titled overload of `NotificationPanel.AddNotification` is private, so reach it via reflection.
		// If FrooxEngine drops this private overload, the title falls back to null and
		// the toast shows untitled.
		private static readonly MethodInfo? _addNotification = typeof(NotificationPanel).GetMethod(
			"AddNotification",
			BindingFlags.Instance | BindingFlags.NonPublic,
			null,
			[typeof(string), typeof(string), typeof(Uri), typeof(colorX), typeof(NotificationType),
				typeof(string), typeof(Uri), typeof(IAssetProvider<AudioClip>)],
			null);

		private const string Title = "Contact Notes";

		public static void Show(string message, bool succeeded)
		{
			var color = succeeded ? RadiantUI_Constants.Dark.GREEN : RadiantUI_Constants.Dark.RED;

			var panel = NotificationPanel.Current;

			if (panel is null)
			{
				ContactNotesMonkey.Logger.Warn(() => "Can't show a notification, as the notification panel isn't running.");
				return;
			}

			if (_addNotification is null)
			{
				ContactNotesMonkey.Logger.Warn(() => "Couldn't find the titled notification method; the toast will be untitled.");
				NotificationPanel.ShowNotification(null, message, null, color, NotificationType.Information);
				return;
			}

			try
			{
				// Exceptions thrown inside this callback are logged by the inner catch, while the
				// outer catch covers failures of the RunSynchronously call itself.
				panel.RunSynchronously(() =>
				{
					try
					{
						// The arguments follow the eight parameter types in the lookup, so the
						// message goes second, Title sixth, and the unused slots get null.
						_addNotification.Invoke(panel, [null, message, null, color, NotificationType.Information, Title, null, null]);
					}
					catch (Exception e)
					{
						ContactNotesMonkey.Logger.Error(() => $"Failed to show a notification:\n{e}");
					}
				});
			}
			catch (Exception e)
			{
				ContactNotesMonkey.Logger.Error(() => $"Failed to show a notification:\n{e}");
			}
		}
	}
}
