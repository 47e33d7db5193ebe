/*
 * Holds one save request's file name, content, replace flag and timestamp immutably, and lists
 * status values.
 */
using System;

namespace ContactNotes
{
	internal sealed class PendingSave
	{
		public PendingSave(string fileName, string content, bool replace, DateTime savedAt)
		{
			FileName = fileName;
			Content = content;
			Replace = replace;
			SavedAt = savedAt;
		}

		public string FileName { get; }

		public string Content { get; }

		public DateTime SavedAt { get; }

		public bool Replace { get; }
	}

	public enum NotesStatus
	{
		/// <summary>
		/// Default value, so unset status fields read as None.
		/// </summary>
		None,
		Ready,
		LoadFailed,
		SaveFailed
	}
}
