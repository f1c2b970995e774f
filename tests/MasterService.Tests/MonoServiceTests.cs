/*
 * Runs MasterService.exe under mono-service in the foreground, with a lock file in a fresh
 * temporary folder, sends it control lines by writing to the path named in SCM_CONTROL_PIPE, and
 * checks the order of what it prints. Both output streams collect in one buffer, and WaitFor polls
 * it so each control goes out only after the previous step shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using Xunit;

namespace MasterService.Tests
{
    /// <summary>
    /// Runs the built service as users run it here: under mono-service, with the stand-in for the
    /// Win32 control calls, taking controls through its pipe.
    /// </summary>
    public class MonoServiceTests
    {
        private readonly StringBuilder m_Output = new StringBuilder();

        [Fact]
        public void ServiceStartsTakesDeviceEventsAndStops()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string pipe = Path.Combine(folder, "control");
            ProcessStartInfo info = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0} -d:{1} MasterService.exe",
                Path.Combine(folder, "lock"), AppDomain.CurrentDomain.BaseDirectory));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // The loader searches this folder, which holds libadvapi32.so, for the service's
            // native libraries.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = FindStandIn();
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            info.EnvironmentVariables["SCM_CONTROL_PIPE"] = pipe;

            using (Process process = Process.Start(info))
            {
                // The handlers run on reader threads, hence the lock; at end of stream e.Data is
                // null and adds an empty line.
                process.OutputDataReceived += (sender, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    WaitFor("[Start Recording Server Master Service]");
                    // The expected lines show each type echoed in decimal, 0x8000 as 32768 and
                    // 0x8004 as 32772, each followed by a drive listing.
                    SendControl(pipe, "11 0x8000");
                    SendControl(pipe, "11 0x8004");
                    WaitFor("USB license not found");
                    SendControl(pipe, "1 0");
                    WaitFor("[Stop Recording Server Master Service]");
                }
                finally
                {
                    // Kill runs only when the stop did not end the process, so a failed wait
                    // leaves no mono-service behind; the folder is deleted either way.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    Directory.Delete(folder, true);
                }
            }

            int at = 0;
            foreach (string expected in new[] {
                "[DEBUG] [MasterService] ServiceControlHandler************************** control : 11eventType : 32768",
                "[INFO] [MstrServiceManager] Drive ",
                "control : 11eventType : 32772",
                "[INFO] [MstrServiceManager] Drive ",
                "[ERROR] [] USB license not found",
                "control : 1eventType : 0",
                "[INFO] [SystemControl] [Stop Recording Server Master Service]" })
            {
                // Each search starts just past the previous match, so a fragment that appears only
                // earlier fails.
                at = Output().IndexOf(expected, at, StringComparison.Ordinal);
                Assert.True(at >= 0, "\"" + expected + "\" not in order in:\n" + Output());
                at += expected.Length;
            }
        }

        private static string FindStandIn()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder until one holds stubs/win32/libadvapi32.so; when no
            // parent does, dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "win32", "libadvapi32.so")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "win32");
        }

        private static void SendControl(string pipe, string control)
        {
            // FileMode.Open needs the service to have created the path already, and disposing the
            // writer closes it after the one line.
            using (StreamWriter writer = new StreamWriter(new FileStream(pipe, FileMode.Open, FileAccess.Write)))
            {
                writer.WriteLine(control);
            }
        }

        private string Output()
        {
            lock (m_Output)
            {
                return m_Output.ToString();
            }
        }

        private void WaitFor(string text)
        {
            // Checks every 100 ms and fails after about 20 seconds, with the whole output in the
            // message.
            for (int waited = 0; !Output().Contains(text); waited += 100)
            {
                Assert.True(waited < 20000, "no \"" + text + "\" in:\n" + Output());
                Thread.Sleep(100);
            }
        }
    }
}
