/*
 * Gathers candidate recipient addresses from each account's delivery store and returns them with a
 * flag that marks an incomplete scan. A first pass collects every account's SMTP address into own,
 * which is then passed with each candidate to AddSuggestion. A second pass reads folders 10, 5 and
 * 6 of each distinct store into a case-insensitive map. A 6500 ms stopwatch, per-folder item caps,
 * a 2500-entry cap and folder-level failures each set result.limited. COM objects go to Release
 * after use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace IxreTro {
  internal static partial class Outlook {
    private static SuggestionResult Suggestions(dynamic session, dynamic accounts) {
      SuggestionResult result = new SuggestionResult();
      Dictionary<string, RecipientSuggestion> matches = new Dictionary<string, RecipientSuggestion>(StringComparer.OrdinalIgnoreCase);
      HashSet<string> own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      HashSet<string> stores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      Stopwatch clock = Stopwatch.StartNew();

      // This runs as a separate pass so own holds all addresses before any folder is read; a
      // failing account is skipped silently.
      for (int accountIndex = 1; accountIndex <= accounts.Count; accountIndex++) {
        dynamic account = null;
        try {
          account = accounts.Item(accountIndex);
          own.Add(Convert.ToString(account.SmtpAddress));
        } catch { }
        Release(account);
      }

      for (int accountIndex = 1; accountIndex <= accounts.Count; accountIndex++) {
        if (clock.ElapsedMilliseconds > 6500) { result.limited = true; break; }
        dynamic account = null;
        dynamic store = null;
        try {
          account = accounts.Item(accountIndex);
          store = account.DeliveryStore;
          // Accounts that share a store are scanned once, compared ignoring case; continue still
          // runs the finally that releases store and account.
          if (!stores.Add(Convert.ToString(store.StoreID))) continue;
          int[] folders = new[] { 10, 5, 6 };
          foreach (int folderType in folders) {
            if (clock.ElapsedMilliseconds > 6500) { result.limited = true; break; }
            dynamic folder = null;
            dynamic items = null;
            try {
              folder = store.GetDefaultFolder(folderType);
              items = folder.Items;
              // Folders 5 and 6 are sorted newest first, so the capped read below takes the most
              // recent items; folder 10 stays in its own order.
              if (folderType != 10) items.Sort(folderType == 5 ? "[SentOn]" : "[ReceivedTime]", true);
              int folderCount = items.Count;
              // For example, 1200 items in folder 5 gives max 1000 and sets limited; folder 10
              // stops at 500.
              int max = Math.Min(folderCount, folderType == 10 ? 500 : 1000);
              if (folderCount > max) result.limited = true;
              for (int index = 1; index <= max; index++) {
                // The time and size limits are checked before each item, so at most one item
                // passes a limit before the loop stops.
                if (clock.ElapsedMilliseconds > 6500 || matches.Count >= 2500) { result.limited = true; break; }
                dynamic item = null;
                try {
                  item = items.Item(index);
                  if (folderType == 10) {
                    // Only class 40 items are read here; each address slot has its own try, so one
                    // failing slot doesn't skip the other two.
                    if (Convert.ToInt32(item.Class) != 40) continue;
                    string fullName = Convert.ToString(item.FullName);
                    foreach (int selector in new[] { 1, 2, 3 }) {
                      try {
                        string email = selector == 1 ? Convert.ToString(item.Email1Address) : selector == 2 ? Convert.ToString(item.Email2Address) : Convert.ToString(item.Email3Address);
                        AddSuggestion(matches, own, email, fullName, "Contato do Outlook");
                      } catch { }
                    }
                  } else if (Convert.ToInt32(item.Class) == 43) {
                    // Folder 6 messages give their sender, with an empty name if SenderName fails;
                    // folder 5 messages give their recipients.
                    if (folderType == 6) {
                      string senderName = "";
                      try { senderName = Convert.ToString(item.SenderName); } catch { }
                      AddSuggestion(matches, own, Sender(item), senderName, "Mensagem recebida");
                    } else {
                      dynamic recipients = null;
                      try {
                        recipients = item.Recipients;
                        // At most 50 recipients per message are read, and recipients of type 3 are
                        // skipped.
                        int recipientCount = Math.Min(Convert.ToInt32(recipients.Count), 50);
                        for (int recipientIndex = 1; recipientIndex <= recipientCount; recipientIndex++) {
                          dynamic recipient = null;
                          try {
                            recipient = recipients.Item(recipientIndex);
                            if (Convert.ToInt32(recipient.Type) == 3) continue;
                            AddSuggestion(matches, own, RecipientAddress(recipient), Convert.ToString(recipient.Name), "Mensagem enviada");
                          } catch { } finally { Release(recipient); }
                        }
                      } finally { Release(recipients); }
                    }
                  }
                } catch { } finally { Release(item); }
              }
            } catch { result.limited = true; } finally {
              Release(items);
              Release(folder);
            }
          }
        } catch { result.limited = true; } finally {
          Release(store);
          Release(account);
        }
      }
      // Values follow the dictionary's enumeration order, with one entry per case-insensitive key.
      result.contacts.AddRange(matches.Values);
      return result;
    }
  }
}
