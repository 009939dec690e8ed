/*
 * Reads one mail item from values in p and either displays it or returns a summary of its fields.
 * An unsent item may be swapped for a tracked sent copy before either path runs. The app, session,
 * account and item references are all passed to Release in finally, whichever path returns.
 */
using System;
using System.Collections.Generic;

namespace IxreTro
{
    internal static partial class Outlook
    {
        public static object Message(Dictionary<string, object> p, bool open)
        {
            dynamic app = null, session = null, account = null, item = null;
            try
            {
                app = Connect();
                session = app.Session;
                account = Account(session, Text(p, "accountId"));
                item = Lookup(session, account, p);
                if (!(bool)item.Sent)
                {
                    // The tracked copy is keyed by account, entry and store ids. The original is
                    // released before being replaced, because finally only releases the final item
                    // reference.
                    object tracked = FindTrackedSent(account, TrackingKey(Text(p, "accountId"), Text(p, "entryId"), Text(p, "storeId")));
                    if (tracked != null) { Release(item); item = tracked; }
                }
                if (open)
                {
                    // Display(false) opens the item without blocking, and no fields are read.
                    item.Display(false);
                    return new { opened = true };
                }

                string body = Convert.ToString(item.Body);
                string sender = Sender(item);
                string accountAddress = Convert.ToString(account.SmtpAddress);
                // Own means the sender matches the account address ignoring case. A blank sender
                // also counts as own when the item is sent and sits in the sent folder.
                bool own = string.Equals(sender, accountAddress, StringComparison.OrdinalIgnoreCase)
                    || (string.IsNullOrWhiteSpace(sender) && (bool)item.Sent && IsInSentFolder(account, item));
                if (own && string.IsNullOrWhiteSpace(sender)) sender = accountAddress;
                var subject = Clip(Convert.ToString(item.Subject), 1000);
                var recipientDetail = RecipientEmails(item);
                string preview = Clip(body, 60000);
                // This flag is true only when the body exceeds the 60000 limit passed to Clip.
                bool truncated = body.Length > 60000;
                bool sent = (bool)item.Sent;
                bool incoming = !own;
                // The "o" format gives a round-trip ISO 8601 timestamp.
                string sentAt = ((DateTime)item.SentOn).ToString("o");
                var entryId = Convert.ToString(item.EntryID);
                string storeId = Text(p, "storeId");
                var conversationId = Convert.ToString(item.ConversationID);
                return new { supported = true, subject, sender, recipient = recipientDetail, body = preview, bodyTruncated = truncated, sent, incoming, sentAt, entryId, storeId, conversationId };
            }
            finally
            {
                Release(item);
                Release(account);
                Release(session);
                Release(app);
            }
        }
    }
}
