/*
 * Collects a mail item's non-BCC recipient addresses through late-bound calls, joining unique ones
 * with "; ", or falls back to the item's To text when none qualify.
 */
using System;
using System.Collections.Generic;

namespace IxreTro {
    static partial class Outlook {
        static string RecipientEmails(dynamic item) {
            var parts = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            dynamic recipients = null;
            try {
                recipients = item.Recipients;
                int count = Math.Min((int)recipients.Count, 100);
                // Indexing starts at 1, reading at most the first 100 recipients.
                for (int i = 1; i <= count; i++) {
                    dynamic recipient = null;
                    try {
                        recipient = recipients.Item(i);
                        if ((int)recipient.Type == 3) continue; // olBCC
                        string addr = RecipientAddress(recipient);
                        // Entries without "@" are dropped; a failing recipient is skipped, not
                        // fatal.
                        if (addr.Contains("@") && seen.Add(addr)) parts.Add(addr);
                    } catch {
                    } finally { Release(recipient); }
                }
            } catch {
            } finally { Release(recipients); }
            if (parts.Count > 0) return Clip(string.Join("; ", parts.ToArray()), 2000);
            // Any failure reading To yields "".
            try { return Clip(Convert.ToString(item.To), 2000); } catch { return ""; }
        }
    }
}
