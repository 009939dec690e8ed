using Xunit;

namespace IxreTro.Tests {
    public class ProgramTests {
        /// <summary>
        /// The script-only body must come out empty after validation, and a CR LF inside an address
        /// must be refused as an invalid recipient.
        /// </summary>
        [Theory]
        [InlineData("{\"action\":\"nope\",\"payload\":{}}", "Operação não disponível.")]
        [InlineData("not json", null)]
        [InlineData("{\"action\":\"draft\",\"payload\":{\"to\":\"a@example.com\",\"subject\":\"S\",\"html\":\"<script>alert(1)</script>\"}}", "O corpo da mensagem está vazio após a validação.")]
        [InlineData("{\"action\":\"draft\",\"payload\":{\"to\":\"a@example.com\\r\\nBcc: b@example.com\",\"subject\":\"S\",\"html\":\"<p>x</p>\"}}", "Destinatário inválido.")]
        [InlineData("{\"action\":\"draft\",\"payload\":{\"to\":\";\",\"subject\":\"S\",\"html\":\"<p>x</p>\"}}", "Informe pelo menos um destinatário.")]
        [InlineData("{\"action\":\"search\",\"payload\":{\"email\":\"a@example.com; b@example.com\",\"invoices\":[\"1\"]}}", "Pesquise um endereço por vez.")]
        public void RefusedRequestAnswersNotOkWithExitCodeOne(string line, string message) {
            var (answer, code) = Run.Request(line);
            Assert.Equal(1, code);
            Assert.False(answer.GetProperty("ok").GetBoolean());
            // A null message, as for the unparsable line, checks only ok and the exit code.
            if (message != null) Assert.Equal(message, answer.GetProperty("message").GetString());
        }
    }
}
