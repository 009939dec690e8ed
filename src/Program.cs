/*
 * Reads one JSON request line from standard input, passes its payload to the Outlook method
 * matching its action, and writes the serialized result as one JSON line. Any exception instead
 * yields an ok=false object with a message and exit code 1, and COMException messages get an
 * explanatory prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace IxreTro {
    internal static class Program {
        [STAThread]
        static int Main() {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4500000 };
            try {
                string line = Console.ReadLine();
                // A null line means input ended without a line, and the length cap rejects
                // oversized input before it is deserialized.
                if (line == null || line.Length > 1200000) throw new Exception("Solicitação inválida.");
                var request = serializer.Deserialize<Dictionary<string, object>>(line);
                string action = Convert.ToString(request["action"]);
                // This cast throws if payload is missing or is not a JSON object, even for status,
                // which never uses it.
                var payload = (Dictionary<string, object>)request["payload"];
                object result;
                if (action == "status") result = Outlook.Status();
                else if (action == "draft") result = Outlook.Draft(payload, false);
                else if (action == "reply") result = Outlook.Draft(payload, true);
                else if (action == "search") result = Outlook.Search(payload);
                else if (action == "message" || action == "open") result = Outlook.Message(payload, action == "open");
                else throw new Exception("Operação não disponível.");
                Console.WriteLine(serializer.Serialize(result));
                return 0;
            } catch (Exception exception) {
                string friendly = exception.Message;
                if (exception is COMException) friendly = "O Outlook clássico não concluiu a operação. Abra-o com seu perfil configurado e confira se há um aviso aguardando confirmação. Detalhe: " + exception.Message;
                Console.WriteLine(serializer.Serialize(new { ok = false, message = friendly }));
                return 1;
            }
        }
    }
}
