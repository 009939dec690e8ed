/*
 * Builds an Outlook mail draft from a parameter dictionary, either new or as a reply-all to a
 * looked-up sent or received message, and displays it without sending. Validated, cleaned HTML
 * goes at the top of the body Outlook produced, so any signature or quoted text stays below it.
 * The draft is aimed at the account's Sent Items folder, saved, and tagged with a tracking user
 * property built from its entry and store IDs. COM objects are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IxreTro {
  internal static partial class Outlook {
    public static object Draft(Dictionary<string,object> p, bool reply) {
      string to = Addresses(Text(p, "to"), true), cc = Addresses(Text(p, "cc"), false), subject = Text(p, "subject"), html = Text(p, "html");
      dynamic session = null, app = null, account = null, original = null, newMail = null;
      // The subject must be non-blank, at most 1000 characters and free of CR, LF and NUL; the
      // HTML must be non-blank and at most 800000 characters.
      if (subject.Length > 1000 || subject.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(html) || html.Length > 800000) throw new Exception("Mensagem inválida.");
      html = EmailHtml.Clean(html);
      // Checked again because cleaning can strip all content from non-blank input.
      if (string.IsNullOrWhiteSpace(html)) throw new Exception("O corpo da mensagem está vazio após a validação.");
      try {
        app = Connect(); session = app.Session; account = Account(session, Text(p, "accountId"));
        if (reply) { original = Lookup(session, account, p); if (!(bool)original.Sent) throw new Exception("Escolha uma mensagem enviada ou recebida, não um rascunho."); newMail = original.ReplyAll(); } else newMail = app.CreateItem(0);
        newMail.SendUsingAccount = account; newMail.BodyFormat = 2; newMail.To = to; newMail.CC = cc;
        if (!reply) newMail.Subject = subject;
        // Reading HTMLBody only after the draft is displayed picks up what Outlook filled in.
        newMail.Display(false);
        // Replies always keep the existing body; new mail keeps it unless includeOutlookSignature
        // is false.
        string before = Convert.ToString(newMail.HTMLBody); bool keepSignature = reply || !p.ContainsKey("includeOutlookSignature") || Convert.ToBoolean(p["includeOutlookSignature"]);
        if (keepSignature && !string.IsNullOrEmpty(before)) {
          Match body = Regex.Match(before, "<body\\b[^>]*>", RegexOptions.IgnoreCase);
          // For a body starting "<html><body class=x>sig", the HTML goes right after that tag;
          // with no body tag it is prepended.
          newMail.HTMLBody = body.Success ? before.Insert(body.Index + body.Length, html + "<br>") : html + "<br>" + before;
        } else newMail.HTMLBody = html;
        dynamic sentStore = null, sent = null; string sentStoreId, sentEntryId;
        try { sentStore = account.DeliveryStore; sent = sentStore.GetDefaultFolder(5); newMail.SaveSentMessageFolder = sent; } finally { Release(sent); Release(sentStore); }
        // Saving first gives the draft an EntryID and a parent store to read.
        newMail.Save(); dynamic saved=null; try { saved=newMail.Parent; sentStoreId=Convert.ToString(saved.StoreID); } finally { Release(saved); } sentEntryId=Convert.ToString(newMail.EntryID); bool propertyWritten=false; dynamic props=null,prop=null;
        try {
          // Any failure here is swallowed, leaving propertyWritten false, which the result reports
          // as sentItemLocated.
          props = newMail.UserProperties; prop = props.Find("JaldaTorTrackingId", true); if (prop == null) prop = props.Add("JaldaTorTrackingId", 1, false); prop.Value = TrackingKey(Text(p,"accountId"), sentEntryId, sentStoreId); newMail.Save(); propertyWritten=true;
        } catch {} finally { Release(prop); Release(props); }
        return new { ok=true, outlookSaved=true, entryId=sentEntryId, storeId=sentStoreId, outlookConversationId=Convert.ToString(newMail.ConversationID), smtpSender=Convert.ToString(account.SmtpAddress), reply=reply, sentItemLocated=propertyWritten };
      } finally { Release(original); Release(newMail); Release(account); Release(session); Release(app); }
    }
  }
}
