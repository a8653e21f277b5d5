using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Exch2013.Tests
{
    /// <summary>
    /// Each test starts the built program as its own process for one collection pass, in a new
    /// temporary folder that is its working directory and holds windir's folder ("Windows") and
    /// the data file of the Exchange stand-in. This computer is EX1.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Guid1 = "6f1c2a10-0000-4000-8000-000000000001";
        const string Guid2 = "6f1c2a10-0000-4000-8000-000000000002";
        const string Guid3 = "6f1c2a10-0000-4000-8000-000000000003";

        readonly string dir = Directory.CreateTempSubdirectory("exch2013-").FullName;
        readonly DateTime hourAgo = new DateTime(DateTime.Now.AddHours(-1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);

        string LogDir => Path.Combine(dir, "Windows", "LA_Exch_NON_OWN_AG", "NonownerLogs");

        static string Stubs => Setting("Stubs");

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static string Setting(string key)
        {
            return typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        /// <summary>
        /// Runs one pass with PSModulePath set to modulePath; with no mailboxes, EXCHANGE_DATA
        /// names a file that does not exist.
        /// </summary>
        int Run(string modulePath, params object[] mailboxes)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Windows"));
            string data = Path.Combine(dir, "data.json");
            if (mailboxes.Length > 0)
            {
                File.WriteAllText(data, JsonSerializer.Serialize(mailboxes));
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir };
            start.ArgumentList.Add(Setting("Program"));
            start.Environment["windir"] = Path.Combine(dir, "Windows");
            start.Environment["COMPUTERNAME"] = "EX1";
            start.Environment["PSModulePath"] = modulePath;
            start.Environment["EXCHANGE_DATA"] = data;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(120000), "the pass did not end");
                return process.ExitCode;
            }
        }

        static object Mailbox(string name, string server, string guid, params Dictionary<string, object>[] auditLog)
        {
            return new Dictionary<string, object> { ["Name"] = name, ["ServerName"] = server, ["ExchangeGuid"] = guid, ["AuditLog"] = auditLog };
        }

        static Dictionary<string, object> Entry(string operation, DateTime at, string user = "Bob Ray", string ip = "10.0.0.5")
        {
            return new Dictionary<string, object>
            {
                ["Operation"] = operation, ["LastAccessed"] = at.ToString("s"), ["ItemSubject"] = "Budget",
                ["FolderPathName"] = "\\Inbox", ["DestFolderPathName"] = "\\Archive", ["LogonUserDisplayName"] = user,
                ["MailboxResolvedOwnerName"] = "Ann Lee", ["LogonType"] = "Delegate", ["ClientProcessName"] = "OUTLOOK.EXE",
                ["ClientInfoString"] = "Client=MSExchangeRPC", ["ClientVersion"] = "15.0.1497", ["ExternalAccess"] = false,
                ["ClientIPAddress"] = ip,
            };
        }

        /// <summary>The message that the script writes for an entry made by Entry.</summary>
        static string Message(string action, string lines, DateTime at, string server = "EX1", string ip = "10.0.0.5")
        {
            return "Action Performed by : Bob Ray\r\nAction Performed on : Ann Lee\r\nAction : " + action + lines
                + "\r\nLogon Type : Delegate\r\nTool used : OUTLOOK.EXE\r\nClient Tool Information : Client=MSExchangeRPC"
                + "\r\nVersion : 15.0.1497\r\nExternal Access : False\r\nExchange Server Name : " + server
                + "\r\nClient IP Address : " + ip + "\r\nTime of action : " + at.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
        }

        static string EventFileName(DateTime at, string guid)
        {
            return at.ToFileTime() + "(_LEP_SEP_)" + guid + ".txt";
        }

        /// <summary>Reads an event file of the log directory, which must be UTF-16 with its BOM.</summary>
        string ReadEvent(string name)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(LogDir, name));
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }

        static string[] Names(IEnumerable<string> paths)
        {
            return paths.Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void PassWithoutTheSnapinCreatesTheLogDirectoryAndSearchesNoMailbox()
        {
            Assert.Equal(0, Run(dir, Mailbox("Ann Lee", "EX1", Guid1, Entry("SendAs", hourAgo))));

            Assert.True(Directory.Exists(LogDir));
            Assert.Empty(Directory.GetFiles(LogDir, "*.txt"));
        }
    }
}
