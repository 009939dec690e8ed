using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace IxreTro
{
    internal static partial class Outlook
    {
        public static object Search(Dictionary<string, object> p)
        {
            // The normalized address is checked for a semicolon, so a list of several addresses is
            // rejected rather than searched.
            string email = Addresses(Text(p, "email"), true);
            if (email.Contains(";")) throw new Exception("Pesquise um endereço por vez.");
            List<string> invoices = new List<string>();
            // When "invoices" is present it must be enumerable, or the cast throws; each entry is
            // converted to a string and capped at 80 characters.
            object invoicesValue; if (p.TryGetValue("invoices", out invoicesValue)) { foreach (object item in (System.Collections.IEnumerable)invoicesValue) { string invoice = Convert.ToString(item); if (invoice.Length > 80) throw new Exception("Número de nota inválido."); invoices.Add(invoice); } }
            // A request needs between 1 and 50 invoices, or else a conversation ID with no
            // invoices.
            string conversationId = Text(p, "conversationId"); if (invoices.Count > 50 || (invoices.Count == 0 && conversationId.Length == 0)) throw new Exception("Selecione as notas para pesquisar.");
            bool addressOnly = false; object addressOnlyValue; if (p.TryGetValue("addressOnly", out addressOnlyValue)) addressOnly = Convert.ToBoolean(addressOnlyValue);
            dynamic app = null; dynamic session = null; dynamic account = null; dynamic delivery = null;
            Queue<dynamic> queue = new Queue<dynamic>(); List<dynamic> folders = new List<dynamic>(); List<string> identities = new List<string>(); List<dynamic> results = new List<dynamic>(); HashSet<string> resultIds = new HashSet<string>();
            // The inspected counter and the stopwatch feed the shared budgets of 1500 items, 100
            // results and 25 seconds per call.
            int inspected = 0; bool partial = false; Stopwatch watch = Stopwatch.StartNew();
            try {
                app = Connect(); session = app.Session; account = Account(session, Text(p, "accountId")); delivery = account.DeliveryStore; string storeId = Convert.ToString(delivery.StoreID), smtp = Convert.ToString(account.SmtpAddress);
                // A folder that cannot be fetched is skipped silently; only the case where neither
                // is found fails.
                foreach (int kind in new[] { 5, 6 }) try { queue.Enqueue(delivery.GetDefaultFolder(kind)); } catch {}
                if (queue.Count == 0) throw new Exception("Não foi possível localizar Caixa de Entrada e Itens Enviados para esta conta.");
                HashSet<string> seenFolders = new HashSet<string>();
                // Breadth-first walk: folders are deduplicated by EntryID, and children are queued
                // only while queued plus kept stays under 40. A folder that was not kept, because
                // it was a duplicate or threw, is released here instead of later.
                while (queue.Count > 0 && folders.Count < 40) { dynamic folder = queue.Dequeue(); dynamic subfolders = null; bool retained = false; try { string identity = Convert.ToString(folder.EntryID); if (!seenFolders.Add(identity)) continue; folders.Add(folder); identities.Add(identity); retained = true; subfolders = folder.Folders; int count = Convert.ToInt32(subfolders.Count); for (int i = 1; i <= count; i++) { if (queue.Count + folders.Count >= 40) { partial = true; break; } queue.Enqueue(subfolders.Item(i)); } } finally { Release(subfolders); if (!retained) Release(folder); } }
                // Folders still queued mean the walk was cut short.
                if (queue.Count > 0) partial = true;
                // A mesma pesquisa resultante pode resumir uma revisão anterior; o identificador e a verificação de estrutura protegem contra reutilizar segmentos alterados.
                string queryIdentity = Hash("v2|" + Text(p, "accountId") + "|" + email.ToLowerInvariant() + "|" + string.Join("|", invoices.ToArray()) + "|" + conversationId + "|" + addressOnly);
                // The folder-structure hash and count let ReadCursor reject a cursor taken over a
                // different folder set.
                SearchCursor cursor = ReadCursor(Text(p, "cursor"), queryIdentity, Hash(string.Join("|", identities.ToArray())), folders.Count);

                bool indexEnabled = false; try { indexEnabled = Convert.ToBoolean(delivery.IsInstantSearchEnabled); } catch {}
                // Without an enabled index, in address-only mode, or with an empty attachment
                // filter, every folder's index phase is marked done so that only the item scan
                // runs.
                string attachments = AttachmentFilter(invoices); if (!(indexEnabled && !addressOnly && attachments.Length > 0)) for (int i = 0; i < cursor.indexDone.Length; i++) cursor.indexDone[i] = true;
                while (inspected < 1500 && results.Count < 100 && watch.ElapsedMilliseconds < 25000) { int index = cursor.next; cursor.next = (index + 1) % folders.Count; if (Finished(cursor)) break; if (cursor.done[index] && cursor.indexDone[index]) continue; dynamic folder = folders[index]; dynamic items = null; dynamic restricted = null;
                    // Each pass of the enclosing loop takes folder cursor.next and advances it
                    // modulo the folder count. Folders are therefore visited in turn, and those
                    // with both phases done are skipped.
                    try {
                        if (!cursor.indexDone[index]) SearchAttachmentIndex(folder, session, attachments, email, storeId, smtp, invoices, cursor, index, results, resultIds, watch, ref inspected);
                        // The index phase may finish the folder or use up a budget, so the item
                        // scan is skipped then.
                        if (cursor.done[index] || watch.ElapsedMilliseconds >= 25000 || inspected >= 1500 || results.Count >= 100) continue;
                        // The cursor stores the cutoff as a round-trip UTC string. It is shown in
                        // local time and the current culture's short "g" pattern for the Restrict
                        // filter.
                        string folderName = Convert.ToString(folder.Name); items = folder.Items; DateTime cutoffUtc = DateTime.Parse(cursor.cutoff, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); DateTime cutoff = cutoffUtc.ToLocalTime(); string limit = cutoff.ToString("g", CultureInfo.CurrentCulture);
                        // The sort is descending, so position 1 is the newest item changed since
                        // the cutoff; positions are 1-based, as Item expects.
                        restricted = items.Restrict("[LastModificationTime] >= '" + limit + "'"); restricted.Sort("[LastModificationTime]", true); int count = Convert.ToInt32(restricted.Count); int scanned = 0;
                        // One visit scans at most 200 items before moving to the next folder.
                        while (cursor.positions[index] <= count && scanned < 200 && inspected < 1500 && results.Count < 100 && watch.ElapsedMilliseconds < 25000) {
                            int oneBasedPosition = cursor.positions[index]; inspected++; scanned++; dynamic item = null;
                            // Only sent items of class 43 pass. A conversation ID match is enough,
                            // otherwise the sender or a recipient must equal the address.
                            try { item = restricted.Item(oneBasedPosition); if (Convert.ToInt32(item.Class) != 43 || !Convert.ToBoolean(item.Sent)) continue; string conversation = Convert.ToString(item.ConversationID); bool conversationMatch = conversationId.Length > 0 && string.Equals(conversation, conversationId, StringComparison.Ordinal); if (!conversationMatch && !string.Equals(Sender(item), email, StringComparison.OrdinalIgnoreCase) && !HasRecipient(item, email)) continue;
                            // The subject and the body, clipped to 100000 characters, are checked
                            // before the slower attachment match. Results are deduplicated by
                            // EntryID.
                            string kind = conversationMatch ? "conversation" : addressOnly ? "address" : "text", matchingInvoice = "", matchingAttachment = ""; if (!conversationMatch && !addressOnly) { string subject = Convert.ToString(item.Subject); string body = Clip(Convert.ToString(item.Body), 100000); if (!Invoice(subject, body, invoices)) { string[] discovered = MatchingAttachment(item, invoices); if (discovered == null) continue; kind = "attachment"; matchingInvoice = discovered[0]; matchingAttachment = discovered[1]; } } string id = Convert.ToString(item.EntryID); if (resultIds.Add(id)) results.Add(Summary(item, folderName, storeId, smtp, kind, matchingInvoice, matchingAttachment));
                        } catch (COMException) { } finally { Release(item); cursor.positions[index] = oneBasedPosition + 1; }
                        } if (cursor.positions[index] > count) cursor.done[index] = true;
                        }
                    finally { Release(restricted); Release(items); }
                }
                // The cursor is returned empty once every folder is finished, and partial also
                // covers a folder walk that was cut short.
                bool finished = Finished(cursor);
                return new {ok=true, results=results, inspected=inspected, folders=folders.Count, partial=partial || !finished, truncated=partial, cursor=finished ? "" : WriteCursor(cursor), maxResults=180, attachment_matching=!addressOnly, search_index=indexEnabled ? (cursor.indexFailed ? "incomplete" : "enabled") : "unavailable", scope="Caixa de Entrada, Itens Enviados e suas subpastas da conta selecionada"};
            } finally { while (queue.Count > 0) Release(queue.Dequeue()); foreach (dynamic folder in folders) Release(folder); Release(delivery); Release(account); Release(session); Release(app); }
        }

    }
}
