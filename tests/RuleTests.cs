using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace IxreTro.Tests {
    /// <summary>The rules that the jobs rest on, each through a request to the built program.</summary>
    public class RuleTests {
        const string Key55 = "35261112345678000190550010000045211000045212";
        const string Key65 = "35261112345678000190650010000045211000045215";
        const string Cte57 = "35261112345678000190570010000045211000045210";

        /// <summary>
        /// The cases fix the matching rules. Leading zeros are ignored. A number inside a longer
        /// token such as A1234 does not count. A key that differs from Key55 only in its last digit
        /// does not match, and Cte57 does not match where Key65 does. The number inside a key in an
        /// attachment name counts, but a bare zero-padded file name does not.
        /// </summary>
        [Theory]
        [InlineData(Key55, "Nota 4521", null, true)]
        [InlineData("35261112345678000190550010000045211000045213", "Nota 4521", null, false)]
        [InlineData(Key65, "Nota 4521", null, true)]
        [InlineData(Cte57, "Nota 4521", null, false)]
        [InlineData("Nota fiscal 000123", "NFE 000000123 paga", null, true)]
        [InlineData("123", "Pedido A1234 e 1234B", null, false)]
        [InlineData("4521", "XML", Key55 + "-nfe.xml", true)]
        [InlineData("4521", "Boleto", "00000000004521.pdf", false)]
        public void SearchMatchesOnlyTheInvoiceNumber(string invoice, string subject, string attachment, bool matches) {
            var box = new Mailbox(index: false);
            var mail = box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", subject);
            if (attachment != null) mail["Attachments"] = new JsonArray(new JsonObject { ["FileName"] = attachment });

            var (answer, code) = Run.Request(Run.Line("search", new { accountId = box.AccountId(), email = "carlos@example.net", invoices = new[] { invoice } }), box.Path);

            Assert.Equal(0, code);
            Assert.Equal(matches, answer.GetProperty("results").GetArrayLength() == 1);
        }

        [Fact]
        public void CursorResumesTheSearchAndIsRefusedWhenChangedOrForeign() {
            var box = new Mailbox();
            // 105 mails give one full page of 100 and a second page of 5.
            for (int i = 0; i < 105; i++) box.Mail(6, "00000000A" + i.ToString("D3"), "carlos@example.net", "ana@example.com", "Nota 4521");
            string account = box.AccountId();
            Func<string, string, (System.Text.Json.JsonElement Answer, int Code)> search = (invoice, cursor) => Run.Request(Run.Line("search", new { accountId = account, email = "carlos@example.net", invoices = new[] { invoice }, cursor }), box.Path);

            var first = search("4521", "").Answer;
            string cursor = first.GetProperty("cursor").GetString();
            var second = search("4521", cursor).Answer;

            Assert.Equal(100, first.GetProperty("results").GetArrayLength());
            Assert.True(first.GetProperty("partial").GetBoolean());
            var ids = first.GetProperty("results").EnumerateArray().Concat(second.GetProperty("results").EnumerateArray()).Select(r => r.GetProperty("entry_id").GetString());
            Assert.Equal(105, ids.Distinct().Count());
            // An empty cursor marks the last page.
            Assert.Equal("", second.GetProperty("cursor").GetString());
            // Reusing a cursor with different invoices must fail with code 1 rather than resume.
            var changed = search("4522", cursor);
            Assert.Equal(1, changed.Code);
            Assert.Equal("A conta, os filtros ou as pastas mudaram. Inicie uma nova busca.", changed.Answer.GetProperty("message").GetString());
            // A string never issued as a cursor is refused with its own message.
            Assert.Equal("Continuação da busca inválida. Inicie uma nova busca.", search("4521", "bm90IGEgY3Vyc29y").Answer.GetProperty("message").GetString());
        }

        [Fact]
        public void MessageCutsTheBodyAt60000Characters() {
            var box = new Mailbox();
            // One character over the limit, so both the cut and the flag are exercised.
            box.Mail(6, "00000000A1", "carlos@example.net", "ana@example.com", "Longa", new string('x', 60001));

            var (answer, code) = Run.Request(Run.Line("message", new { accountId = box.AccountId(), entryId = "00000000A1", storeId = Mailbox.StoreId }), box.Path);

            Assert.Equal(0, code);
            Assert.Equal(60000, answer.GetProperty("body").GetString().Length);
            Assert.True(answer.GetProperty("bodyTruncated").GetBoolean());
        }
    }
}
