/*
 * Builds an anonymous record for one dynamic mail item by combining its IDs, sender, recipients,
 * timestamp and clipped text with the folder, store and match details the caller passes in.
 */
using System;

namespace IxreTro {
internal static partial class Outlook {
  static object Summary(dynamic item, string folder, string storeId, string own, string matchType, string invoice, string attachment) {
    string sender = Sender(item);
    DateTime when = (DateTime)item.ReceivedTime;
    // A received time with a year outside 1980 to 2100 is treated as unusable, so the sent time is
    // used instead, without its own range check.
    if (when.Year < 1980 || when.Year > 2100) when = (DateTime)item.SentOn;
    return new {
      entry_id = Convert.ToString(item.EntryID),
      store_id = storeId,
      conversation_id = Convert.ToString(item.ConversationID),
      subject = Clip(Convert.ToString(item.Subject), 1000),
      from_email = sender, recipients = RecipientEmails(item), sent_at = when.ToString("o"), to_self = !string.Equals(sender, own, StringComparison.OrdinalIgnoreCase), folder = folder, preview = Clip(Convert.ToString(item.Body), 300),
      match_type = matchType, invoice_number = invoice, file_path = attachment
    };
  }
}
}
