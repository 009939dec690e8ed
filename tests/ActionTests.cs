using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace IxreTro.Tests {
    /// <summary>One test a job, each a request to the built program over a mailbox of its own.</summary>
    public class ActionTests {
        static string[] Values(JsonElement array, string name) {
            return array.EnumerateArray().Select(e => e.GetProperty(name).GetString()).ToArray();
        }

        [Fact]
        public void StatusListsAccountsAndSuggestsOthersFromContactsSentAndReceivedMail() {
            var box = new Mailbox();
            box.Root["Accounts"].AsArray().Add(new JsonObject { ["DisplayName"] = "Financeiro", ["SmtpAddress"] = "fin@example.com", ["AccountType"] = 0, ["DeliveryStore"] = Mailbox.StoreId });
            box.Folder(10)["Items"].AsArray().Add(new JsonObject { ["Class"] = 40, ["FullName"] = "Maria", ["Email1Address"] = "maria@example.net", ["Email2Address"] = "FIN@example.com" });
            box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", "Oi");
            box.Mail(5, "00000000A2", "ana@example.com", "joao@example.net", "Oi")["Recipients"].AsArray().Add(new JsonObject { ["Type"] = 3, ["Address"] = "oculto@example.net" });
            box.Mail(6, "00000000A3", "fin@example.com", "ana@example.com", "Interno");

            var (answer, code) = Run.Request(Run.Line("status", new { }), box.Write());

            Assert.Equal(0, code);
            Assert.Equal(new[] { "ana@example.com", "fin@example.com" }, Values(answer.GetProperty("accounts"), "address"));
            // Each key must be 64 lowercase hex characters.
            Assert.All(Values(answer.GetProperty("accounts"), "key"), key => Assert.Matches("^[a-f0-9]{64}$", key));
            // Contacts come from the contact item and from the mail's addresses. The own address
            // FIN@ is left out though its case differs from fin@, and oculto@ is left out because
            // it is a Bcc recipient (type 3). Mail between two own accounts adds no one.
            Assert.Equal(new[] { "carlos@example.net", "joao@example.net", "maria@example.net" }, Values(answer.GetProperty("contacts"), "email").OrderBy(e => e));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DraftIsSavedInDraftsWithItsTrackingIdAndTheSignatureAsAsked(bool includeOutlookSignature) {
            var box = new Mailbox();
            string account = box.AccountId();

            var (answer, code) = Run.Request(Run.Line("draft", new { accountId = account, to = "carlos@example.net", cc = "maria@example.net", subject = "Nota 4521", html = "<p>Segue <b>a nota</b>.</p>", includeOutlookSignature }), box.Path);

            Assert.Equal(0, code);
            box.Read();
            // Drafts must hold this one item and nothing else.
            var draft = box.Folder(16)["Items"].AsArray().Single();
            Assert.Equal(answer.GetProperty("entryId").GetString(), (string)draft["EntryID"]);
            Assert.Equal(Mailbox.StoreId, answer.GetProperty("storeId").GetString());
            Assert.True(answer.GetProperty("sentItemLocated").GetBoolean());
            Assert.Matches("^[a-f0-9]{64}$", (string)draft["UserProperties"]["JaldaTorTrackingId"]);
            Assert.Equal("Nota 4521", (string)draft["Subject"]);
            Assert.Contains("<p>Segue <b>a nota</b>.</p>", (string)draft["HTMLBody"]);
            // The stub adds the account's signature only in Display on an unsaved item. The
            // signature therefore appears only if the draft is displayed before it is saved.
            Assert.Equal(includeOutlookSignature, ((string)draft["HTMLBody"]).Contains("Assinatura da Ana"));
        }

        [Fact]
        public void ReplyDraftsAReplyAllToAReceivedMessageAndRefusesADraft() {
            var box = new Mailbox();
            box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", "Nota 4521");
            // Folder 16 is Drafts and Sent is false, so replying to this item must be refused.
            box.Mail(16, "00000000D1", "", "carlos@example.net", "Rascunho")["Sent"] = false;
            string account = box.AccountId();
            // The payload's subject "-" is not used: the reply takes "RE: " and the original
            // subject from ReplyAll, as checked below.
            Func<string, (JsonElement, int)> reply = entryId => Run.Request(Run.Line("reply", new { accountId = account, entryId, storeId = Mailbox.StoreId, to = "carlos@example.net", subject = "-", html = "<p>Obrigada</p>" }), box.Path);

            var (answer, code) = reply("00000000A1");

            Assert.Equal(0, code);
            Assert.True(answer.GetProperty("reply").GetBoolean());
            // The stub's ReplyAll copies the original's ConversationID, so the reply keeps the id
            // the fixture gave A1.
            Assert.Equal("C00000000A1", answer.GetProperty("outlookConversationId").GetString());
            box.Read();
            var draft = box.Folder(16)["Items"].AsArray().Single(i => (string)i["EntryID"] == answer.GetProperty("entryId").GetString());
            Assert.Equal("RE: Nota 4521", (string)draft["Subject"]);
            Assert.NotNull(draft["UserProperties"]["JaldaTorTrackingId"]);
            var (refused, refusedCode) = reply("00000000D1");
            Assert.Equal(1, refusedCode);
            Assert.Equal("Escolha uma mensagem enviada ou recebida, não um rascunho.", refused.GetProperty("message").GetString());
        }

        [Fact]
        public void SearchFindsByTextAttachmentNameAttachmentContentAndConversation() {
            var box = new Mailbox();
            box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", "Nota 4521");
            // This is found only through the indexed attachment text "nota fiscal 7788", because
            // 7788 is not in the subject.
            box.Mail(6, "00000000A2", "carlos@example.net", "ana@example.com", "Boleto")["Attachments"] = new JsonArray(new JsonObject { ["FileName"] = "boleto.pdf", ["Text"] = "nota fiscal 7788" });
            // "NF 9001" must match "NF_000009001.pdf" despite the underscore and the leading
            // zeros, in a message sent from Sent Items (folder 5).
            box.Mail(5, "00000000A3", "ana@example.com", "carlos@example.net", "Arquivos")["Attachments"] = new JsonArray(new JsonObject { ["FileName"] = "NF_000009001.pdf" });
            var other = box.Mail(6, "00000000A4", "joao@example.net", "ana@example.com", "Conversa");
            other["ConversationID"] = "C00000000FF";
            // A4 is moved into a subfolder of the Inbox and comes from another sender, so only the
            // conversation search can reach it.
            box.Folder(6)["Folders"].AsArray().Add(new JsonObject { ["EntryID"] = "0000000000061", ["Name"] = "Clientes", ["Items"] = new JsonArray(other.DeepClone()) });
            box.Folder(6)["Items"].AsArray().Remove(other);
            // 1234 is not among the invoices, so A5 must stay out and the count stays at 4.
            box.Mail(6, "00000000A5", "carlos@example.net", "ana@example.com", "Outra nota 1234");
            string account = box.AccountId();

            var (answer, code) = Run.Request(Run.Line("search", new { accountId = account, email = "carlos@example.net", invoices = new[] { "4521", "7788", "NF 9001" }, conversationId = "C00000000FF" }), box.Path);

            Assert.Equal(0, code);
            var found = answer.GetProperty("results").EnumerateArray().ToDictionary(r => r.GetProperty("entry_id").GetString(), r => r.GetProperty("match_type").GetString());
            Assert.Equal("text", found["00000000A1"]);
            Assert.Equal("attachmentContent", found["00000000A2"]);
            Assert.Equal("attachment", found["00000000A3"]);
            Assert.Equal("conversation", found["00000000A4"]);
            Assert.Equal(4, found.Count);
            Assert.True(answer.GetProperty("attachment_matching").GetBoolean());
            // An empty cursor means there is no further page.
            Assert.Equal("", answer.GetProperty("cursor").GetString());
        }

        [Fact]
        public void MessageGivesItsFieldsAndTheTrackedSentCopyForItsDraft() {
            var box = new Mailbox();
            box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", "Nota 4521", "Segue a nota.");
            box.Mail(6, "00000000A2", "", "ana@example.com", "Sem remetente");
            string account = box.AccountId();
            Func<string, (JsonElement, int)> message = entryId => Run.Request(Run.Line("message", new { accountId = account, entryId, storeId = Mailbox.StoreId }), box.Path);

            var (answer, code) = message("00000000A1");

            Assert.Equal(0, code);
            Assert.Equal("Nota 4521", answer.GetProperty("subject").GetString());
            Assert.Equal("carlos@example.net", answer.GetProperty("sender").GetString());
            Assert.Equal("ana@example.com", answer.GetProperty("recipient").GetString());
            Assert.Equal("Segue a nota.", answer.GetProperty("body").GetString());
            Assert.True(answer.GetProperty("incoming").GetBoolean());
            // A blank sender counts as own only in Sent Items, not elsewhere in the same store.
            Assert.True(message("00000000A2").Item1.GetProperty("incoming").GetBoolean());

            // Once the draft is sent, Outlook's sent copy carries the draft's tracking id.
            string draftId = Run.Request(Run.Line("draft", new { accountId = account, to = "carlos@example.net", subject = "Pedido", html = "<p>Pedido</p>" }), box.Path).Answer.GetProperty("entryId").GetString();
            box.Read();
            // The copy keeps the draft's UserProperties, and with them its tracking id, which is
            // how the program finds the sent copy from the draft's id.
            var sent = box.Folder(16)["Items"][0].DeepClone().AsObject();
            sent["EntryID"] = "00000000B1";
            sent["Sent"] = true;
            // This is written in UTC with a Z; the stub reads it through DateTimeOffset and turns
            // it into local time.
            sent["SentOn"] = DateTime.UtcNow.ToString("o");
            box.Folder(5)["Items"].AsArray().Add(sent);
            box.Write();
            var (tracked, _) = message(draftId);
            Assert.Equal("00000000B1", tracked.GetProperty("entryId").GetString());
            Assert.True(tracked.GetProperty("sent").GetBoolean());
            Assert.False(tracked.GetProperty("incoming").GetBoolean());
        }

        [Fact]
        public void OpenShowsTheMessage() {
            var box = new Mailbox();
            box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", "Nota 4521");
            string account = box.AccountId();

            var (answer, code) = Run.Request(Run.Line("open", new { accountId = account, entryId = "00000000A1", storeId = Mailbox.StoreId }), box.Path);

            Assert.Equal(0, code);
            Assert.True(answer.GetProperty("opened").GetBoolean());
        }
    }
}
