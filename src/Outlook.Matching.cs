using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IxreTro {
    internal static partial class Outlook {
        // Outlook property value is uncapped; trim before inspecting or returning.
        private static string Clip(string s, int max) {
            return s == null ? "" : s.Length <= max ? s : s.Substring(0, max);
        }

        // Exchange senders expose the SMTP address on a MAPI property, not through
        // MailItem.SenderEmailAddress.
        private static string Sender(dynamic item) {
            try {
                // A failure reading the sender type returns empty rather than attempting the
                // Exchange lookup.
                if (Convert.ToString(item.SenderEmailType) != "EX")
                    return Convert.ToString(item.SenderEmailAddress);
            } catch { return ""; }
            dynamic sender = null, accessor = null;
            try {
                sender = item.Sender;
                accessor = sender.PropertyAccessor;
                return Convert.ToString(accessor.GetProperty(
                    "http://schemas.microsoft.com/mapi/proptag/0x39FE001E"));
            } catch { return ""; } finally { Release(accessor); Release(sender); }
        }

        private static bool HasRecipient(dynamic item, string email) {
            dynamic recipients = null;
            try {
                recipients = item.Recipients;
                // At most 100 recipients are checked, which bounds the COM calls on very large
                // distribution lists.
                int count = Math.Min((int)recipients.Count, 100);
                for (int position = 1; position <= count; position++) {
                    dynamic recipient = null, accessor = null;
                    try {
                        recipient = recipients.Item(position);
                        string address = Convert.ToString(recipient.Address);
                        if (string.Equals(address, email,
                                StringComparison.OrdinalIgnoreCase)) return true;
                        accessor = recipient.PropertyAccessor;
                        // An address without an SMTP property throws here; that recipient is
                        // skipped and the scan continues.
                        try {
                            string smtp = Convert.ToString(accessor.GetProperty(
                                "http://schemas.microsoft.com/mapi/proptag/0x39FE001E"));
                            if (string.Equals(smtp, email,
                                    StringComparison.OrdinalIgnoreCase)) return true;
                        } catch {
                        }
                    } finally { Release(accessor); Release(recipient); }
                }
                return false;
            } finally { Release(recipients); }
        }

        // Tolerate distributors that print the same invoice without zero padding.
        // Boundaries use letters and digits rather than non-digits.
        private static bool Invoice(string subject, string body, List<string> invoices) {
            // The newline keeps a number at the end of the subject from running into the first
            // word of the body.
            string text = subject + "\n" + body;
            foreach (var invoice in invoices) {
                var exact = invoice.Trim();
                if (exact.Length > 0 && Regex.IsMatch(text,
                        @"(?<![\p{L}\p{N}])" + Regex.Escape(exact) +
                        @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase)) return true;
                var canonical = InvoiceNumber(invoice);
                // The number may carry an NF or NFE prefix and any amount of zero padding, so "NFe
                // 000012345" matches canonical "12345".
                if (canonical.Length > 0 && Regex.IsMatch(text,
                        @"(?<![\p{L}\p{N}])(?:(?:NF(?:E)?)[\s:_\-]*)?0*" +
                        Regex.Escape(canonical) + @"(?![\p{L}\p{N}])",
                        RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }

        // A Brazilian NF-e access key identifies exactly one invoice. NF-e uses
        // model 55/65; CTe uses 57 and must not match an NF-e signal. The final
        // digit is the standard MOD-11 checksum; its rejection rule maps to zero.
        // An accepted key yields digits 26-34 without leading zeros.
        private static string NfeNumber(string key) {
            // Only a 44-digit key with model 55 or 65 at positions 21-22 counts; any other input,
            // a CTe key included, returns empty so the caller falls back to plain number parsing.
            if (!Regex.IsMatch(key, @"\A\d{44}\z") ||
                    key.Substring(20, 2) != "55" && key.Substring(20, 2) != "65") return "";
            int month;
            if (!int.TryParse(key.Substring(4, 2), out month) || month < 1 || month > 12) return "";
            int sum = 0, weight = 2;
            // Weights run 2..9 from the rightmost data digit leftward and then repeat, covering
            // all 43 digits before the check digit.
            for (int i = 42; i >= 0; i--) {
                sum += (key[i] - '0') * weight;
                weight = weight == 9 ? 2 : weight + 1;
            }
            // A remainder of 0 or 1 gives 11 or 10, and both map to a check digit of 0.
            int check = 11 - sum % 11;
            if (check >= 10) check = 0;
            if (key[43] - '0' != check) return "";
            // A number field of 000012345 yields "12345"; an all-zero field yields empty and the
            // key is treated as unusable.
            string canonical = key.Substring(25, 9).TrimStart('0');
            return canonical.Length > 0 ? canonical : "";
        }

        // Compare only unambiguous document numbers. Plain short digit runs are too
        // likely to be PO, account, or reference numbers and are not invoice ids.
        private static string InvoiceNumber(string invoice) {
            var text = invoice.Trim();
            var key = NfeNumber(text);
            if (key.Length > 0) return key;
            var match = Regex.Match(text,
                @"\A\s*(?:(?:NF(?:E)?|NOTA(?:\s+FISCAL)?)\s*[:#\-]?\s*)?([0-9][0-9.\-]*)\s*\z",
                RegexOptions.IgnoreCase);
            if (!match.Success) return "";
            string digits = Regex.Replace(match.Groups[1].Value, @"\D", "");
            string canonical = digits.TrimStart('0');
            // Runs longer than nine digits after dropping zeros cannot be an NF-e number, so they
            // are not compared; punctuation such as "1.234-5" collapses to "12345".
            return canonical.Length <= 9 ? canonical : "";
        }
    }
}
