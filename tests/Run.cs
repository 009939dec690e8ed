using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxreTro.Tests {
    /// <summary>
    /// Starts the built program under Mono as the desktop app does: one request line in, one answer line out,
    /// with the stand-in for Outlook over the given mailbox file.
    /// </summary>
    static class Run {
        static string Built(string name) {
            return typeof(Run).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;
        }

        public static (JsonElement Answer, int Code) Request(string line, string mailbox = null) {
            var start = new ProcessStartInfo("mono", Built("Program")) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (mailbox != null) {
                start.Environment["IXRETRO_OUTLOOK"] = Built("StandIn");
                start.Environment["OUTLOOK_MAILBOX"] = mailbox;
            }
            using (var process = Process.Start(start)) {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Close();
                string answer = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (JsonDocument.Parse(answer).RootElement, process.ExitCode);
            }
        }

        public static string Line(string action, object payload) {
            return JsonSerializer.Serialize(new { action, payload });
        }
    }

    /// <summary>A small mailbox for the stand-in: one account with its store, written to a file of its own.</summary>
    sealed class Mailbox {
        public const string StoreId = "00000000AAAA0001";
        public readonly string Path = System.IO.Path.GetTempFileName();
        public JsonObject Root;

        public Mailbox(bool index = true) {
            Func<string, JsonObject> folder = id => new JsonObject { ["EntryID"] = "0000000000" + id, ["Name"] = "Pasta " + id, ["Items"] = new JsonArray(), ["Folders"] = new JsonArray() };
            Root = new JsonObject {
                ["Accounts"] = new JsonArray(new JsonObject { ["DisplayName"] = "Ana Souza", ["SmtpAddress"] = "ana@example.com", ["AccountType"] = 1, ["DeliveryStore"] = StoreId, ["Signature"] = "<p>Assinatura da Ana</p>" }),
                ["Stores"] = new JsonArray(new JsonObject { ["StoreID"] = StoreId, ["IsInstantSearchEnabled"] = index, ["DefaultFolders"] = new JsonObject { ["5"] = folder("05"), ["6"] = folder("06"), ["10"] = folder("10"), ["16"] = folder("16") } })
            };
        }

        public JsonObject Folder(int kind) { return Root["Stores"][0]["DefaultFolders"][kind.ToString()].AsObject(); }

        /// <summary>Adds a received (or, from Ana, a sent) message one day old to a default folder.</summary>
        public JsonObject Mail(int kind, string entryId, string from, string to, string subject, string body = "") {
            string day = DateTime.UtcNow.AddDays(-1).ToString("o");
            var mail = new JsonObject {
                ["Class"] = 43, ["Sent"] = true, ["EntryID"] = entryId, ["Subject"] = subject, ["Body"] = body, ["To"] = to,
                ["SentOn"] = day, ["ReceivedTime"] = day, ["LastModificationTime"] = day, ["ConversationID"] = "C" + entryId,
                ["SenderEmailType"] = "SMTP", ["SenderEmailAddress"] = from, ["SenderName"] = from,
                ["Recipients"] = new JsonArray(new JsonObject { ["Type"] = 1, ["Address"] = to, ["Name"] = to })
            };
            Folder(kind)["Items"].AsArray().Add(mail);
            return mail;
        }

        public string Write() {
            File.WriteAllText(Path, Root.ToJsonString());
            return Path;
        }

        public void Read() {
            Root = JsonNode.Parse(File.ReadAllText(Path)).AsObject();
        }

        static string accountId;

        /// <summary>Writes the mailbox and gives the account's key, as the desktop app takes it from the status answer.</summary>
        public string AccountId() {
            Write();
            return accountId ?? (accountId = Run.Request(Run.Line("status", new { }), Path).Answer.GetProperty("accounts")[0].GetProperty("key").GetString());
        }
    }
}
