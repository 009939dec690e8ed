/*
 * Matches the file names of an Outlook item's attachments against invoice numbers and keeps a
 * resumable search cursor. AttachmentInvoice first tries 44-digit keys reduced by NfeNumber, then
 * each invoice number as a standalone token. MatchingAttachment applies it to the item's
 * attachments and releases every COM object it reads. ReadCursor either builds a fresh cursor or
 * decodes a Base64 JSON token produced by WriteCursor, rejecting it unless every field fits the
 * current search. AttachmentFilter builds an @SQL query of ci_phrasematch conditions for the same
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IxreTro {
  internal static partial class Outlook {
    private static string AttachmentInvoice(string name, List<string> invoices) {
      // The lookarounds accept a run of exactly 44 digits, never a slice of a longer run.
      foreach (Match match in Regex.Matches(name, "(?<!\\d)\\d{44}(?!\\d)")) {
        string number = NfeNumber(match.Value);
        if (number.Length == 0) continue;
        foreach (string invoice in invoices) if (InvoiceNumber(invoice) == number) return number;
      }
      // Runs of ten or more digits become spaces, so a short invoice number such as 123 cannot
      // match inside a key or another long number.
      string cleaned = Regex.Replace(name, "\\d{10,}", " ");
      foreach (string invoice in invoices) {
        string number = InvoiceNumber(invoice);
        if (number.Length == 0) continue;
        // The number may follow an optional NF, NFE, BOL or BOLETO prefix, separators and leading
        // zeros, but no letter or digit may touch it. For example, if InvoiceNumber yields 123,
        // then "NFe_000123.pdf" matches.
        if (Regex.IsMatch(cleaned, "(?<![\\p{L}\\p{N}])(?:(?:NF(?:E)?|BOL(?:ETO)?)[\\s_\\-]*)?0*" + Regex.Escape(number) + "(?![\\p{L}\\p{N}])", RegexOptions.IgnoreCase)) return number;
      }
      return "";
    }

    private static string[] MatchingAttachment(dynamic item, List<string> invoices) {
      dynamic attachments = null;
      try {
        attachments = item.Attachments;
        // At most 100 attachments are examined, and the Outlook collection is indexed from 1.
        int count = Math.Min((int)attachments.Count, 100);
        for (int index = 1; index <= count; index++) {
          dynamic attachment = null;
          try {
            attachment = attachments.Item(index);
            string fileName = Convert.ToString(attachment.FileName);
            string invoice = AttachmentInvoice(fileName, invoices);
            // The result pairs the invoice number with the file name clipped to 500 characters.
            // The method returns null when no attachment matches.
            if (invoice.Length > 0) return new string[] { invoice, Clip(fileName, 500) };
          } finally { Release(attachment); }
        }
      } finally { Release(attachments); }
      return null;
    }

    private static string Hash(string text) {
      using (SHA256 sha = SHA256.Create()) {
        // The result is the lowercase hex SHA-256 of the UTF-8 bytes.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
      }
    }

    private static SearchCursor ReadCursor(string token, string scope, string folders, int count) {
      if (string.IsNullOrEmpty(token)) {
        // A fresh cursor starts every slot at position 1, with next at 0 and a cutoff 180 days
        // back in round-trip format.
        var created = new SearchCursor { scope = scope, folders = folders, cutoff = DateTime.UtcNow.AddDays(-180).ToString("o"), positions = new int[count], done = new bool[count], indexPositions = new int[count], indexDone = new bool[count], next = 0 };
        for (int index = 0; index < count; index++) { created.positions[index] = 1; created.indexPositions[index] = 1; }
        return created;
      }
      // The token length is checked before any decoding work is done.
      if (token.Length > 16384) throw new Exception("Continuação da busca inválida. Inicie uma nova busca.");
      SearchCursor cursor;
      try { cursor = new JavaScriptSerializer().Deserialize<SearchCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(token))); }
      catch { throw new Exception("Continuação da busca inválida. Inicie uma nova busca."); }
      DateTime cutoff;
      // The cutoff may be up to 181 days old, one day more than a fresh cursor sets, but never in
      // the future.
      bool valid = cursor != null && cursor.scope == scope && cursor.folders == folders
        && cursor.positions != null && cursor.done != null && cursor.indexPositions != null && cursor.indexDone != null
        && cursor.positions.Length == count && cursor.done.Length == count && cursor.indexPositions.Length == count && cursor.indexDone.Length == count
        && cursor.next >= 0 && cursor.next < count
        && DateTime.TryParse(cursor.cutoff, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out cutoff)
        && !(cutoff < DateTime.UtcNow.AddDays(-181)) && !(cutoff > DateTime.UtcNow);
      if (!valid) throw new Exception("A conta, os filtros ou as pastas mudaram. Inicie uma nova busca.");
      // Every stored position must lie between 1 and 10,000,000.
      foreach (int position in cursor.positions) if (position < 1 || position > 10000000) throw new Exception("Continuação da busca inválida.");
      foreach (int position in cursor.indexPositions) if (position < 1 || position > 10000000) throw new Exception("Continuação da busca inválida.");
      return cursor;
    }

    private static string WriteCursor(SearchCursor cursor) {
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(cursor)));
    }

    private static bool Finished(SearchCursor cursor) {
      // The search is finished only when both flags are set for every slot. The loop relies on
      // ReadCursor having made both arrays the same length.
      for (int a = 0; a < cursor.done.Length; a++) if (!cursor.done[a] || !cursor.indexDone[a]) return false;
      return true;
    }

    private static string AttachmentFilter(List<string> invoices) {
      var numbers = new HashSet<string>();
      foreach (string invoice in invoices) {
        string number = InvoiceNumber(invoice);
        // Each number is added both as read and padded to nine digits, so 123 also adds 000000123.
        // The set drops duplicates.
        if (number.Length > 0) { numbers.Add(number); numbers.Add(number.PadLeft(9, '0')); }
      }
      var conditions = new List<string>();
      // Single quotes are doubled so the number stays inside the quoted phrase.
      foreach (string number in numbers) conditions.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0EA5001E\" ci_phrasematch '" + number.Replace("'", "''") + "'");
      // With no usable numbers, the filter is an empty string.
      return conditions.Count == 0 ? "" : "@SQL=(" + string.Join(" OR ", conditions.ToArray()) + ")";
    }
  }
}
