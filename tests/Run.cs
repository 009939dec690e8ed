using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace IxreTro.Tests {
    /// <summary>
    /// Starts the built program under Mono as the desktop app does: one request line in, one answer line out.
    /// </summary>
    static class Run {
        static string Built(string name) {
            return typeof(Run).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;
        }

        public static (JsonElement Answer, int Code) Request(string line) {
            var start = new ProcessStartInfo("mono", Built("Program")) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start)) {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Close();
                string answer = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (JsonDocument.Parse(answer).RootElement, process.ExitCode);
            }
        }
    }
}
