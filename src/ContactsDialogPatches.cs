using FrooxEngine;
using HarmonyLib;

namespace ContactNotes
{
	/// <summary>
	/// Hooks around the contacts dialog to set up and refresh the notes UI.
	/// </summary>
	[HarmonyPatch(typeof(ContactsDialog))]
	[HarmonyPatchCategory(nameof(ContactNotesMonkey))]
	static class ContactsDialogPatches
	{
		[HarmonyPostfix]
		[HarmonyPatch("OnAttach")]
		static void OnAttachPostfix(ContactsDialog __instance)
		{
			// Setup waits DialogSetupDelay updates after attaching instead of running inside
			// OnAttach.
			__instance.World.RunInUpdates(ContactNotesMonkey.DialogSetupDelay, () => ContactNotesMonkey.SetupNotesUi(__instance));
		}

		[HarmonyPostfix]
		[HarmonyPatch("UpdateSelectedContact")]
		static void UpdateSelectedContactPostfix(ContactsDialog __instance)
		{
			// Runs after every selection change, so the notes follow the selected contact.
			ContactNotesMonkey.UpdateFocusedContact(__instance);
		}
	}
}
