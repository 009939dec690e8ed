/*
 * Normalizes recipient lists and resolves a message reference to a mail item of the chosen
 * account. Lookup checks both ids are hex, confirms the store is the account's delivery store,
 * then fetches by id or falls back to a tracked sent-item search.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace IxreTro
{
    internal static partial class Outlook
    {
        private static string Addresses(string input, bool required)
        {
            var result = new List<string>();
            foreach (string part in input.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries containing line breaks or NUL are rejected before parsing.
                if (part.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new Exception("Destinatário inválido.");
                result.Add(new MailAddress(part.Trim()).Address);
            }
            // When required is false, empty input returns an empty string.
            if (required && result.Count == 0) throw new Exception("Informe pelo menos um destinatário.");
            return string.Join(";", result.ToArray());
        }

        private static object Lookup(dynamic session, dynamic account, Dictionary<string, object> p)
        {
            string entryId = Text(p, "entryId"), storeId = Text(p, "storeId");
            if (!Regex.IsMatch(entryId, "\\A[a-fA-F0-9]{8,4096}\\z") || !(Regex.IsMatch(storeId, "\\A[a-fA-F0-9]{8,4096}\\z"))) throw new Exception("Referência de mensagem inválida.");
            dynamic owner = null;
            try
            {
                owner = account.DeliveryStore;
                // Store ids are compared ignoring case, so hex casing differences still match.
                if (!string.Equals(Convert.ToString(owner.StoreID), storeId, StringComparison.OrdinalIgnoreCase)) throw new Exception("A mensagem não pertence ao armazenamento da conta selecionada.");
            }
            finally { Release(owner); }
            dynamic item = null;
            // Any failure of the direct lookup leads to the tracked search, keyed by account,
            // entry and store ids.
            try { item = session.GetItemFromID(entryId, storeId); }
            catch { item = FindTrackedSent(account, TrackingKey(Text(p, "accountId"), entryId, storeId)); if (item == null) throw new Exception("O e-mail ainda não foi localizado nos Itens Enviados. Pode estar em rascunho, na Caixa de Saída ou ter sido movido."); }
            // The item is released before throwing, so the caller receives only an item that
            // passed the check.
            if ((int)item.Class != 43) { Release(item); throw new Exception("O item selecionado não é um e-mail."); }
            return item;
        }
    }
}
