/*
 * Lists the Outlook profile's accounts and builds recipient suggestions through late-bound COM
 * calls, releasing every COM object in finally blocks. Status fails when the profile has no
 * accounts. AddSuggestion filters and counts addresses into a shared dictionary, skipping the
 * user's own addresses.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace IxreTro {
internal static partial class Outlook {
    public static object Status() {
        dynamic app = null, session = null, accounts = null;
        try {
            app = Connect();
            session = app.Session;
            accounts = session.Accounts;
            var list = new List<object>();
            // Outlook collections are one-based, so the index runs from 1 to Count inclusive.
            for (int i = 1; i <= accounts.Count; i++) {
                dynamic a = accounts.Item(i);
                try {
                    list.Add(new { key = Key(a), displayName = Convert.ToString(a.DisplayName), address = Convert.ToString(a.SmtpAddress), accountType = (int)a.AccountType });
                } finally { Release(a); }
            }
            if (list.Count == 0) throw new Exception("Nenhuma conta foi encontrada. Abra o Outlook clássico e configure seu perfil antes de conectar.");
            dynamic suggestions = Suggestions(session, accounts);
            return new { connected = true, accounts = list, contacts = suggestions.contacts, limited = suggestions.limited };
        } finally { Release(accounts); Release(session); Release(app); }
    }
    static void AddSuggestion(Dictionary<string, RecipientSuggestion> found, HashSet<string> own, string address, string name, string source) {
        address = (address ?? "").Trim();
        if (address.Length > 320 || !Regex.IsMatch(address, @"\A[^\s@;<>]+@[^\s@;<>]+\.[^\s@;<>]+\z") || own.Contains(address)) return;
        // An address that MailAddress cannot parse is dropped silently.
        try { address = new System.Net.Mail.MailAddress(address).Address; } catch { return; }
        RecipientSuggestion current;
        if (found.TryGetValue(address, out current)) {
            // Each repeat raises the count, capped at 1000, and a non-blank name fills a blank
            // one.
            current.count = Math.Min(1000, current.count + 1);
            if (String.IsNullOrWhiteSpace(current.name) && !String.IsNullOrWhiteSpace(name)) current.name = Clip(name, 160);
        } else {
            // Once 2500 distinct addresses exist, new ones are ignored, but existing entries still
            // count repeats.
            if (found.Count >= 2500) return;
            found[address] = new RecipientSuggestion { email = address, name = Clip(name ?? "", 160), source = source, count = 1 };
        }
    }
    static string RecipientAddress(dynamic recipient) {
        string address = "";
        try { address = Convert.ToString(recipient.Address); } catch { }
        // An Address without "@" falls back to a MAPI property, and any failure there returns "".
        if (address.Contains("@")) return address;
        dynamic pa = null;
        try {
            pa = recipient.PropertyAccessor;
            return Convert.ToString(pa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E"));
        } catch { return ""; } finally { Release(pa); }
    }
}
}
