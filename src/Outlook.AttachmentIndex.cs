/*
 * Searches one Outlook folder's table, newest modification first, for sent items of class 43 that
 * involve the given address, resuming from a row position saved in the cursor. Each new match is
 * summarised with the invoice attachment it matched, or marked as an attachment-content match when
 * none matched. The cursor's position, done and failed flags persist between calls, while scanned,
 * found, foundIds and the stopwatch are shared limits across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
namespace IxreTro
{
    internal static partial class Outlook
    {

        private static void SearchAttachmentIndex(dynamic folder, dynamic session, string filter, string email, string storeId, string own, List<string> invoices, SearchCursor cursor, int index, List<object> found, HashSet<string> foundIds, Stopwatch watch, ref int scanned)
        {
            dynamic table = null;
            try
            {
                table = folder.GetTable(filter, 0);
                table.Sort("LastModificationTime", true);
                // The stored position counts rows already consumed, so rows before it are skipped.
                // For example, position 2501 discards 2500 rows in chunks of 1000, 1000 and 500.
                int rest = cursor.indexPositions[index] - 1;
                while (rest > 0 && !(bool)table.EndOfTable && watch.ElapsedMilliseconds < 25000)
                {
                    int chunk = Math.Min(rest, 1000);
                    table.GetArray(chunk);
                    rest -= chunk;
                }
                if ((bool)table.EndOfTable) { cursor.indexDone[index] = true; return; }
                // Time ran out while skipping, so the position is left unchanged and the next call
                // skips those rows again.
                if (rest > 0) return;

                int position = cursor.indexPositions[index];
                int steps = 0;
                DateTime cutoffTime = DateTime.Parse(cursor.cutoff, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                // Stops after 200 rows in this call, or when the shared limits of 1500 scanned
                // rows, 100 results or 25 seconds are reached.
                while (!(bool)table.EndOfTable && scanned < 1500 && found.Count < 100 && watch.ElapsedMilliseconds < 25000 && steps < 200)
                {
                    dynamic row = null;
                    dynamic item = null;
                    try
                    {
                        row = table.GetNextRow();
                        string entryId = Convert.ToString(row["EntryID"]);
                        // The position advances before the item is opened, so a row that fails to
                        // open is not retried.
                        cursor.indexPositions[index] = ++position;
                        ++scanned;
                        ++steps;
                        item = session.GetItemFromID(entryId, storeId);
                        if ((int)item.Class != 43 || !(bool)item.Sent) continue;
                        if ((DateTime)item.LastModificationTime < cutoffTime) continue;
                        if (!string.Equals(Sender(item), email, StringComparison.OrdinalIgnoreCase) && !HasRecipient(item, email)) continue;
                        // Entry IDs already in the shared set are dropped, so an item is reported
                        // once.
                        if (!foundIds.Add(entryId)) continue;
                        string[] attachment = MatchingAttachment(item, invoices);
                        found.Add(Summary(
                            item,
                            Convert.ToString(folder.Name),
                            storeId,
                            own,
                            attachment == null ? "attachmentContent" : "attachment",
                            attachment == null ? "" : attachment[0],
                            attachment == null ? "" : attachment[1]));
                    }
                    // A row whose item cannot be opened is skipped; the rest of the folder is still searched.
                    catch (COMException) when (row != null) { cursor.indexFailed = true; }
                    finally { Release(item); Release(row); }
                }
                // Stopping on a limit leaves the index unfinished and resumable.
                if ((bool)table.EndOfTable) cursor.indexDone[index] = true;
            }
            catch (COMException)
            {
                cursor.indexFailed = true;
                cursor.indexDone[index] = true;
            }
            finally {
                Release(table);
            }
        }
    }
}
