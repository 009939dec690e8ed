using System;
using System.Collections.Generic;

namespace IxreTro
{
    internal static partial class Outlook
    {
        /// <summary>
        /// Returns an anonymous object: only { opened = true } when open is set, otherwise the
        /// message fields. p must hold "accountId", "entryId" and "storeId".
        /// </summary>
        public static object Message(Dictionary<string, object> p, bool open)
        {
            object app = null, ns = null, store = null, item = null;
            try
            {
                app = Connect();
                ns = ((dynamic)app).Session;
                store = Account((dynamic)ns, Text(p, "accountId"));
                item = Lookup((dynamic)ns, (dynamic)store, p);
                dynamic exact = item;
                // An unsent item is swapped for its tracked sent copy when one exists, so the
                // result reflects the message as delivered.
                if (!(bool)exact.Sent)
                {
                    object tracked = FindTrackedSent((dynamic)store, TrackingKey(Text(p, "accountId"), Text(p, "entryId"), Text(p, "storeId")));
                    // The replaced item is released here because the finally block only releases
                    // whatever item holds at the end.
                    if (tracked != null) { Release(item); item = tracked; exact = item; }
                }
                if (open)
                {
                    exact.Display(false);
                    return new { opened = true };
                }

                string body = Convert.ToString(exact.Body);
                string sender = Sender(exact);
                string storeAddress = Convert.ToString(((dynamic)store).SmtpAddress);
                // A blank sender counts as own only for a sent item found in the store's sent
                // folder.
                bool own = string.Equals(sender, storeAddress, StringComparison.OrdinalIgnoreCase)
                    || (string.IsNullOrWhiteSpace(sender) && (bool)exact.Sent && IsInSentFolder((dynamic)store, exact));
                if (own && string.IsNullOrWhiteSpace(sender)) sender = storeAddress;
                var subject = Clip(Convert.ToString(exact.Subject), 1000);
                var recipientDetail = RecipientEmails(exact);
                string preview = Clip(body, 60000);
                // Flags the cut: a 60,001-character body gives a 60,000-character preview and
                // bodyTruncated true.
                bool truncated = body.Length > 60000;
                bool sent = (bool)exact.Sent;
                bool incoming = !own;
                string sentAt = ((DateTime)exact.SentOn).ToString("o");
                var entryId = Convert.ToString(exact.EntryID);
                string storeId = Text(p, "storeId");
                var conversationId = Convert.ToString(exact.ConversationID);
                return new { supported = true, subject, sender, recipient = recipientDetail, body = preview, bodyTruncated = truncated, sent, incoming, sentAt, entryId, storeId, conversationId };
            }
            finally
            {
                Release(item);
                Release(store);
                Release(ns);
                Release(app);
            }
        }
    }
}
