/*
 * Runs the built program as a separate dotnet process, one pass per test, and checks the files it
 * leaves behind. Run writes the mailbox data as JSON, points EXCHANGE_DATA at it and sets windir,
 * COMPUTERNAME and PSModulePath, then waits for the exit code. Mailbox and Entry shape that data,
 * and Message and EventFileName predict the content and name of each event file. ReadEvent and
 * Names read the results back in a form that can be compared. Every expected time comes from
 * hourAgo, so the data and the expectations always agree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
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
        /// <summary>
        /// ExchangeGuid values for the mailboxes. The expected event file names embed them, so each
        /// test can predict its file names.
        /// </summary>
        const string Guid1 = "6f1c2a10-0000-4000-8000-000000000001";
        const string Guid2 = "6f1c2a10-0000-4000-8000-000000000002";
        const string Guid3 = "6f1c2a10-0000-4000-8000-000000000003";

        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer gives every test its own
        /// empty folder. Dispose removes the folder and everything in it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("exch2013-").FullName;
        /// <summary>
        /// Dividing the ticks by TicksPerSecond and multiplying back drops the fraction of a
        /// second, so 12:00:00.7 becomes 12:00:00. Entry writes times with "s", which has whole
        /// seconds only. Without this step the file time the test computes would not match the one
        /// the program builds from the parsed data.
        /// </summary>
        readonly DateTime hourAgo = new DateTime(DateTime.Now.AddHours(-1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);

        string Windir => Path.Combine(dir, "Windows");

        /// <summary>
        /// The tests expect the program to create this folder under windir on every pass, even one
        /// that finds no mailboxes.
        /// </summary>
        string LogDir => Path.Combine(Windir, "LA_Exch_NON_OWN_AG", "NonownerLogs");

        /// <summary>
        /// Passed as PSModulePath so the program can load its module. The first test passes the
        /// temp folder instead, which holds no module.
        /// </summary>
        static string Stubs => Setting("Stubs");

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Single throws if the key is missing or appears more than once, so a build without these
        /// metadata entries fails every test that uses them.
        /// </summary>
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
            // windir must exist before the process starts, and the tests that list dir expect
            // "Windows" in the listing.
            Directory.CreateDirectory(Windir);
            string data = Path.Combine(dir, "data.json");
            // With no mailboxes, no file is written, but EXCHANGE_DATA still names it.
            // UnreadableDataWritesErrorTxtAndTheMarker relies on this to reach the error path.
            if (mailboxes.Length > 0)
            {
                // The elements are typed object, so System.Text.Json serializes each one by its
                // runtime type. Dictionary keys become property names, and null values become JSON
                // null.
                File.WriteAllText(data, JsonSerializer.Serialize(mailboxes));
            }
            // The program's working directory is the temp folder. The tests expect Error.txt
            // there, and they look for folder "a" next to Windows.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir };
            start.ArgumentList.Add(Setting("Program"));
            start.Environment["windir"] = Windir;
            // Selects which mailboxes belong to this pass. The tests expect "EX1" and "ex1" to
            // match and "EX2" not to.
            start.Environment["COMPUTERNAME"] = "EX1";
            start.Environment["PSModulePath"] = modulePath;
            start.Environment["EXCHANGE_DATA"] = data;
            using (Process process = Process.Start(start))
            {
                // Two minutes; if the pass runs longer, the assertion fails the test.
                Assert.True(process.WaitForExit(120000), "the pass did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The keys are the property names the program reads from EXCHANGE_DATA. AuditLog holds the
        /// entries in the order given.
        /// </summary>
        static object Mailbox(string name, string server, string guid, params Dictionary<string, object>[] auditLog)
        {
            return new Dictionary<string, object> { ["Name"] = name, ["ServerName"] = server, ["ExchangeGuid"] = guid, ["AuditLog"] = auditLog };
        }

        /// <summary>
        /// Fixed field values that Message repeats. ExternalAccess false shows up as "False" in the
        /// expected text, and ip may be null.
        /// </summary>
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
            // lines is placed right after the action, so it must be empty or start with "\r\n".
            // Inner line breaks are "\r\n", but the file ends with Environment.NewLine.
            return "Action Performed by : Bob Ray\r\nAction Performed on : Ann Lee\r\nAction : " + action + lines
                + "\r\nLogon Type : Delegate\r\nTool used : OUTLOOK.EXE\r\nClient Tool Information : Client=MSExchangeRPC"
                + "\r\nVersion : 15.0.1497\r\nExternal Access : False\r\nExchange Server Name : " + server
                + "\r\nClient IP Address : " + ip + "\r\nTime of action : " + at.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
        }

        static string EventFileName(DateTime at, string guid)
        {
            // ToFileTime counts 100-nanosecond ticks since 1601 UTC. For a whole-second time like
            // hourAgo, the number therefore ends in seven zeros.
            return at.ToFileTime() + "(_LEP_SEP_)" + guid + ".txt";
        }

        /// <summary>Reads an event file of the log directory, which must be UTF-16 with its BOM.</summary>
        string ReadEvent(string name)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(LogDir, name));
            // FF FE is the UTF-16 little-endian byte order mark. Encoding.Unicode decodes from
            // byte 2, so the mark is not part of the compared text.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }

        static string[] Names(IEnumerable<string> paths)
        {
            // Names keeps only the file name and sorts it ordinally, so both sides of Assert.Equal
            // match whatever order the file system lists entries in.
            return paths.Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void PassWithoutTheSnapinCreatesTheLogDirectoryAndSearchesNoMailbox()
        {
            // Without the module the pass still exits with 0. It creates the log folder but writes
            // no event file, even for a recent event.
            Assert.Equal(0, Run(dir, Mailbox("Ann Lee", "EX1", Guid1, Entry("SendAs", hourAgo))));

            Assert.True(Directory.Exists(LogDir));
            Assert.Empty(Directory.GetFiles(LogDir, "*.txt"));
        }

        [Fact]
        public void PassWritesOneFileForEachRecentEventOfThisComputersMailboxes()
        {
            DateTime earlier = hourAgo.AddMinutes(-5);
            // Ann Lee's second event is 7 hours 1 minute old and should get no file. Cy Oh's
            // lower-case "ex1" still counts, and Dee Fox on EX2 gets nothing. Col.dat is the
            // marker file expected alongside the events.
            Assert.Equal(0, Run(Stubs,
                Mailbox("Ann Lee", "EX1", Guid1, Entry("FolderBind", hourAgo), Entry("SendAs", hourAgo.AddHours(-6).AddMinutes(-1))),
                Mailbox("Cy Oh", "ex1", Guid2, Entry("Update", earlier)),
                Mailbox("Dee Fox", "EX2", Guid3, Entry("FolderBind", earlier))));

            Assert.Equal(Names(new[] { "Col.dat", EventFileName(hourAgo, Guid1), EventFileName(earlier, Guid2) }), Names(Directory.GetFiles(LogDir)));
            Assert.Equal(Message("FolderBind", "\r\nFolder Name : \\Inbox", hourAgo), ReadEvent(EventFileName(hourAgo, Guid1)));
            // The server name in the message is the mailbox's ServerName as given ("ex1"), not
            // COMPUTERNAME.
            Assert.Equal(Message("Update", "\r\nSubject : Budget\r\nIn Folder : \\Inbox", earlier, "ex1"), ReadEvent(EventFileName(earlier, Guid2)));
            // No Error.txt, no side files (there is no folder a), and no marker named with backslashes.
            Assert.Equal(new[] { "Windows", "data.json" }, Names(Directory.GetFileSystemEntries(dir)));
        }

        [Fact]
        public void EachOperationWritesItsMessageAndOthersWriteNone()
        {
            // ItemSubject, SourceItemSubjectsList and SourceFolderPathNamesList (null: not set), and
            // the lines between "Action : ..." and "Logon Type"; null: no file.
            var cases = new (string Operation, string Subject, string Subjects, string Folders, string Lines)[]
            {
                ("Copy", "Budget", null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nSubject(s) Copied : Budget\r\nFolder(s) Copied : \\Old\r\nIn Folder : \\Archive"),
                ("Copy", null, null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nFolder(s) Copied : \\Old\r\nIn Folder : \\Archive"),
                ("Copy", "", "A; B", "", "\r\nFrom Folder : \\Inbox\r\nSubject(s) Copied : A; B\r\nIn Folder : \\Archive"),
                ("Create", "", "A; B", null, "\r\nSubject : A; B\r\nIn Folder : \\Inbox"),
                ("FolderBind", null, null, null, "\r\nFolder Name : \\Inbox"),
                ("HardDelete", null, null, "\\Old", "\r\nFolder(s) Deleted : \\Old\r\nFrom Folder : \\Inbox"),
                ("HardDelete", "Budget", null, "\\Old", "\r\nSubject(s) Deleted : Budget\r\nFolder(s) Deleted : \\Old\r\nFrom Folder : \\Inbox"),
                ("HardDelete", null, "A; B", "", "\r\nSubject(s) Deleted: A; B"),
                ("MessageBind", "Budget", null, null, "\r\nSubject : Budget\r\nIn Folder : \\Inbox"),
                ("SoftDelete", null, null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nFolder(s) Deleted : \\Old"),
                ("SoftDelete", "Budget", null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nSubject(s) Deleted : Budget\r\nFolder(s) Deleted : \\Old"),
                ("SoftDelete", "", "A; B", "", "\r\nSubject(s) Deleted : A; B\r\nFrom Folder : \\Inbox"),
                ("Move", null, null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nFolder(s) Moved : \\Old\r\nTo folder : \\Archive"),
                ("Move", "Budget", null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nSubject(s) Moved : Budget\r\nFolder(s) Moved : \\Old\r\nTo folder : \\Archive"),
                ("Move", "", "A; B", "", "\r\nSubject(s) Moved : A; B\r\nFrom Folder : \\Inbox\r\nTo folder : \\Archive"),
                ("MoveToDeletedItems", null, null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nFolder(s) Moved : \\Old"),
                ("MoveToDeletedItems", "Budget", null, "\\Old", "\r\nFrom Folder : \\Inbox\r\nSubject(s) Moved : Budget\r\nFolder(s) Deleted : \\Old"),
                ("MoveToDeletedItems", null, "A; B", "", "\r\nSubject(s) Moved : A; B\r\nFrom Folder : \\Inbox"),
                ("SendAs", "Budget", null, null, "\r\nSubject of e-mail : Budget"),
                ("SendOnBehalf", null, "A; B", null, "\r\nSubject of e-mail : A; B"),
                ("Update", null, "A; B", null, "\r\nSubject : A; B\r\nIn Folder : \\Inbox"),
                ("MailboxLogin", "Budget", null, null, null),
            };
            // Case i is dated i seconds before hourAgo, so every event file name is distinct and
            // none gets the renamed form. A null overwrites Entry's defaults, and null and "" lead
            // to different lines, as the Copy cases show.
            var entries = cases.Select((c, i) =>
            {
                Dictionary<string, object> entry = Entry(c.Operation, hourAgo.AddSeconds(-i));
                entry["ItemSubject"] = c.Subject;
                entry["SourceItemSubjectsList"] = c.Subjects;
                entry["SourceFolderPathNamesList"] = c.Folders;
                return entry;
            });

            // All cases go into one mailbox, so every file name uses Guid1.
            Assert.Equal(0, Run(Stubs, Mailbox("Ann Lee", "EX1", Guid1, entries.ToArray())));

            // Only the last case, MailboxLogin, writes no file. The count and the loop rely on it
            // staying last.
            Assert.Equal(cases.Length - 1, Directory.GetFiles(LogDir, "*.txt").Length);
            for (int i = 0; i < cases.Length - 1; i++)
            {
                DateTime at = hourAgo.AddSeconds(-i);
                // Recomputes the time case i was given to find its file.
                Assert.Equal(Message(cases[i].Operation, cases[i].Lines, at), ReadEvent(EventFileName(at, Guid1)));
            }
        }

        [Fact]
        public void SecondEventWithTheSameTimeGetsANewGuidInItsName()
        {
            // Both events share one second. The first keeps the name with Guid1, and the second
            // needs another name.
            Assert.Equal(0, Run(Stubs, Mailbox("Ann Lee", "EX1", Guid1, Entry("SendAs", hourAgo), Entry("SendOnBehalf", hourAgo))));

            // Assert.Single fails unless exactly one other .txt file exists.
            string second = Assert.Single(Names(Directory.GetFiles(LogDir, "*.txt")), n => n != EventFileName(hourAgo, Guid1));
            // The expected name is the file time, "_(_LEP_SEP_)_" and a new lower-case GUID in the
            // 8-4-4-4-12 form.
            Assert.Matches("^" + hourAgo.ToFileTime() + @"_\(_LEP_SEP_\)_[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\.txt$", second);
            Assert.DoesNotContain(Guid1, second);
            Assert.Contains("\r\nAction : SendOnBehalf\r\n", ReadEvent(second));
            Assert.Contains("\r\nAction : SendAs\r\n", ReadEvent(EventFileName(hourAgo, Guid1)));
        }

        [Fact]
        public void ClientAddressIsKeptAsGivenWhenItDoesNotResolveOrIsMissing()
        {
            DateTime earlier = hourAgo.AddMinutes(-5);
            // The address that does not resolve is expected verbatim. The null address comes
            // second, so the test can show it does not inherit the one before.
            Assert.Equal(0, Run(Stubs, Mailbox("Ann Lee", "EX1", Guid1, Entry("FolderBind", hourAgo, ip: "2001:db8::1"), Entry("FolderBind", earlier, ip: null))));

            Assert.Equal(Message("FolderBind", "\r\nFolder Name : \\Inbox", hourAgo, ip: "2001:db8::1"), ReadEvent(EventFileName(hourAgo, Guid1)));
            // An event with no address does not take the previous event's.
            Assert.Equal(Message("FolderBind", "\r\nFolder Name : \\Inbox", earlier, ip: ""), ReadEvent(EventFileName(earlier, Guid1)));
        }

        [Fact]
        public void UnreadableDataWritesErrorTxtAndTheMarker()
        {
            // No mailboxes means EXCHANGE_DATA names a missing file, yet the exit code is still 0.
            Assert.Equal(0, Run(Stubs));

            string error = File.ReadAllText(Path.Combine(dir, "Error.txt"));
            // Error.txt is expected to start with the exception type name and to include the data
            // file path. data.json is absent from the listing because Run never wrote it.
            Assert.StartsWith("System.Management.Automation.RuntimeException", error);
            Assert.Contains(Path.Combine(dir, "data.json"), error);
            Assert.Equal(new[] { "Col.dat" }, Names(Directory.GetFiles(LogDir)));
            Assert.Equal(new[] { "Error.txt", "Windows" }, Names(Directory.GetFileSystemEntries(dir)));
        }

        [Fact]
        public void SideFilesAreWrittenWhenFolderABesideWindirExists()
        {
            // Creating folder "a" next to Windows is what makes the pass write the side files.
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            DateTime earlier = hourAgo.AddMinutes(-5);
            // The "/" in "Cy/Oh" is expected as "_" in file names. Ann Lee's Update comes after
            // her SendAs in the entry order, although its time is earlier.
            Assert.Equal(0, Run(Stubs,
                Mailbox("Ann Lee", "EX1", Guid1, Entry("SendAs", hourAgo), Entry("Update", earlier)),
                Mailbox("Cy/Oh", "EX1", Guid2, Entry("FolderBind", hourAgo, user: "Eve"))));

            string a = Path.Combine(dir, "a");
            // There is one .dat and one .txt for each mailbox, and one .opr for each acting user.
            Assert.Equal(new[] { "Ann Lee.dat", "Ann Lee.txt", "Bob Ray.opr", "Cy_Oh.dat", "Cy_Oh.txt", "Eve.opr" }, Names(Directory.GetFiles(a)));
            // The .txt lists the mailbox's properties with padded names and "\n" line breaks,
            // hence \s+ and \n in the pattern.
            Assert.Matches(@"Name\s+: Ann Lee\n(.*\n)*ExchangeGuid\s+: " + Guid1, File.ReadAllText(Path.Combine(a, "Ann Lee.txt")));
            // The count is the number of event files written for the mailbox.
            Assert.Equal("Result Found : 2" + Environment.NewLine, File.ReadAllText(Path.Combine(a, "Ann Lee.dat")));
            Assert.Equal("Result Found : 1" + Environment.NewLine, File.ReadAllText(Path.Combine(a, "Cy_Oh.dat")));
            // The last event of each acting user, with the mailbox's result count.
            Assert.Equal("Event Time : " + earlier.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nOperation : Update\r\nResult Found : 2" + Environment.NewLine, File.ReadAllText(Path.Combine(a, "Bob Ray.opr")));
            // Eve's only event was written with Cy/Oh's mailbox, so her count is that mailbox's 1.
            Assert.Equal("Event Time : " + hourAgo.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nOperation : FolderBind\r\nResult Found : 1" + Environment.NewLine, File.ReadAllText(Path.Combine(a, "Eve.opr")));
        }
    }
}
