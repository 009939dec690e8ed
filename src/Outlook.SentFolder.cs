using System;


namespace IxreTro
{
	static partial class Outlook
	{
		// item is the Outlook item (MailItem, etc.) to check against the account's Sent Items folder
		internal static bool IsInSentFolder(dynamic account, dynamic item)
		{
			// Declared outside the try so the finally block can release whichever COM objects were
			// obtained before a failure; ones never reached stay null.
			dynamic store = null, root = null, parent = null;
			try
			{
				// Any exception here or below, such as an account without a delivery store, makes
				// the method return false.
				store = account.DeliveryStore;
				root = store.GetDefaultFolder(5); // olFolderSentMail = 5
				// Released in reverse order of acquisition in the finally block.
				parent = item.Parent;

				// Same folder as Sent Items, in the same store as Sent Items
				return string.Equals(Convert.ToString(root.EntryID), Convert.ToString(parent.EntryID), StringComparison.OrdinalIgnoreCase) &&
					string.Equals(Convert.ToString(root.StoreID), Convert.ToString(parent.StoreID), StringComparison.OrdinalIgnoreCase);
			}
			catch { return false; }
			finally { Release(parent); Release(root); Release(store); }
		}
	}
}
