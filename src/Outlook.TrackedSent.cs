/*
 * Hashes account, entry and store identifiers into a key, then searches the account's default
 * sent-mail folder for a sent mail item whose user property holds that key. It tries a filtered
 * view first, then a full scan, within a shared six-second budget, and releases each COM object it
 * no longer needs.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace IxreTro {
  static partial class Outlook {
    internal static string TrackingKey(string account, string entry, string store) {
      using (SHA256 sha = SHA256.Create()) {
        // Inputs are uppercased first, so differently cased identifiers give the same 64-character
        // lowercase hex key.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(account.ToUpperInvariant() + "|" + entry.ToUpperInvariant() + "|" + store.ToUpperInvariant()))).Replace("-", "").ToLowerInvariant();
      }
    }
    internal static object FindTrackedSent(object account, string key) {
      dynamic store = null;
      dynamic folder = null;
      dynamic items = null;
      dynamic restricted = null;
      Stopwatch timer = Stopwatch.StartNew();
      try {
        store = ((dynamic)account).DeliveryStore;
        folder = store.GetDefaultFolder(5);
        items = folder.Items;
        // A failed Restrict leaves restricted null, so only one full-folder pass runs.
        try { restricted = items.Restrict("@SQL=\"http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/JaldaTorTrackingId\" = '" + (key ?? "").Replace("'", "''") + "'"); } catch { }
        for (int attempt = 0; attempt < (restricted == null ? 1 : 2) && timer.ElapsedMilliseconds < 6000; attempt++) {
          dynamic current = restricted != null && attempt != 1 ? restricted : items;
          current.Sort("[SentOn]", true);
          // With a filter, pass 0 checks up to 50 newest filtered items and pass 1 up to 1500 of
          // the whole folder.
          int scan = Math.Min((int)current.Count, restricted != null && attempt == 0 ? 50 : 1500);
          for (int index = 1; index <= scan && timer.ElapsedMilliseconds < 6000; index++) {
            dynamic message = null;
            dynamic properties = null;
            dynamic tracking = null;
            try {
              message = current.Item(index);
              if (message.Class != 43 || message.Sent != true) continue;
              properties = message.UserProperties;
              tracking = properties.Find("JaldaTorTrackingId", true);
              // Nulling message keeps the finally block from releasing the returned item.
              if (tracking != null && string.Equals(Convert.ToString(tracking.Value), key, StringComparison.Ordinal)) { dynamic found = message; message = null; return found; }
            } catch {
            } finally {
              Release(tracking); Release(properties); Release(message);
            }
          }
        }
        return null;
      } finally { Release(restricted); Release(items); Release(folder); Release(store); }
    }
  }
}
