using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.Opportunities;
using Act.UI;
using Xunit;
using ZalmeRia.HistoryWatch;
using ZalmeRia.Utilities;

namespace OppHistory4Act.Tests
{
    /// <summary>
    /// The plug-in loaded and logged on as the host does it. These tests share Logger.Instance and
    /// its file, so they stay in one class (run one after another) and none disposes the logger.
    /// </summary>
    public class PluginTests
    {
        private readonly ActApplication app = new ActApplication();

        public PluginTests()
        {
            new MainClass().OnLoad(app);
            app.Logon();
        }

        /// <summary>
        /// Month and day are written without leading zeros, so month 3, day 7 gives a name like
        /// OppHistory4Act_3-7-{year}_Logfile.txt.
        /// </summary>
        internal static string LogFile(string appData)
        {
            DateTime now = DateTime.Now;
            return Path.Combine(appData, "OppHistory4Act", "Progress Software", $"OppHistory4Act_{now.Month}-{now.Day}-{now.Year}_Logfile.txt");
        }

        private static string[] LogLines()
        {
            // FileShare.ReadWrite lets the read share the file with the logger, which no test
            // disposes; lines are split on '\n' alone.
            string path = LogFile(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n');
        }

        private ContactList Contacts(params string[] names)
        {
            // GetContact reuses the contact already made for a name, so "Ann" in two calls is one
            // contact.
            return new ContactList(names.Select(app.ActFramework.Contacts.GetContact));
        }

        private string[] Record(ContactList contacts, params Opportunity[] opportunities)
        {
            // No opportunities gives a null OpportunityList, not an empty one. The names come from
            // ContactList after Update, so they show whatever the handler put there.
            History history = app.ActFramework.Histories.CreateHistory(opportunities.Length == 0 ? null : new OpportunityList(opportunities), contacts);
            history.Update();
            return history.ContactList.Select(c => c.FullName).ToArray();
        }

        [Fact]
        public void HistoryOfAnOpportunityGetsItsContacts()
        {
            Assert.Equal(new[] { "Ann", "Bob" }, Record(Contacts(), new Opportunity("Deal", Contacts("Ann", "Bob"))));
        }

        [Fact]
        public void OnlyAnEmptyHistoryIsFilledFromTheFirstOpportunityWithContacts()
        {
            var deal = new Opportunity("Deal", Contacts("Ann"));
            var empty = new Opportunity("Empty", Contacts());
            var other = new Opportunity("Other", Contacts("Bob"));
            // Counted first because the dated file also holds lines from other tests and earlier
            // runs that day.
            int nullLists = LogLines().Count(l => l.EndsWith("OpportunityList is null"));

            // Carl stays although Deal has Ann, because only a history with no contacts is filled.
            Assert.Equal(new[] { "Carl" }, Record(Contacts("Carl"), deal));
            Assert.Empty(Record(Contacts(), empty));
            Assert.Empty(Record(Contacts()));
            // Of the three records above, only the one with no opportunities logs a null list,
            // hence exactly one more line.
            Assert.Equal(nullLists + 1, LogLines().Count(l => l.EndsWith("OpportunityList is null")));
            // Empty is skipped for having no contacts and Other comes before Deal, so Bob is
            // chosen.
            Assert.Equal(new[] { "Bob" }, Record(Contacts(), empty, other, deal));
        }

        [Fact]
        public void SecondLogonStillRunsTheHandlerOncePerHistory()
        {
            // A second Logon on the same app; the handler must still act once per history.
            app.Logon();
            // The GUID makes the log line unique in a file shared with other tests and runs.
            string name = "Twice-" + Guid.NewGuid();
            Record(Contacts(), new Opportunity(name, Contacts("Ann")));
            Assert.Single(LogLines(), l => l.EndsWith("Fixing Opportunity History for Opp = " + name));
        }

        [Fact]
        public void LoggerWritesEachEntryAsOneLineInTheDatedFile()
        {
            string id = Guid.NewGuid().ToString();
            // The embedded newline must come back as the two characters backslash and n, so the
            // entry stays on one line.
            Logger.Instance.Log("failed " + id + "\nagain", LogLevel.ERROR);
            Logger.Instance.WriteProccessDiagInfo("v" + id, "k" + id);
            string[] lines = LogLines();
            Assert.Single(lines, l => l.EndsWith(" : [ERROR] : failed " + id + @"\nagain"));
            Assert.Single(lines, l => l.EndsWith(" : [INFO] : Version = v" + id));
            Assert.Single(lines, l => l.EndsWith(" : [INFO] : Key = k" + id));
        }
    }

    public class HostProcessTests
    {
        [Fact]
        public void HostExitsCleanlyWithTheLogClosedAndOldLogsCleaned()
        {
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string appData = Path.Combine(home, ".config");
            string folder = Path.GetDirectoryName(PluginTests.LogFile(appData));
            // A log-named file and an unrelated file, both aged 40 days, show that cleanup removes
            // only old files named like logs.
            string oldLog = Path.Combine(folder, "OppHistory4Act_1-2-2020_Logfile.txt");
            string otherFile = Path.Combine(folder, "other.txt");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { oldLog, otherFile })
            {
                File.WriteAllText(file, "");
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-40));
            }

            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "ActStub.exe")}\" \"{Path.Combine(bin, "OppHistory4Act.dll")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // With XDG_CONFIG_HOME removed, Mono takes ApplicationData from HOME/.config, which
            // appData mirrors.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process host = Process.Start(start))
            {
                // Creates Deal with Ann, logs on so the plug-in subscribes, then records a
                // contactless history on Deal; closing input ends the host's loop so it unloads
                // the plug-ins.
                host.StandardInput.Write("opportunity Deal Ann\nlogon\nhistory Deal\n");
                host.StandardInput.Close();
                Assert.Equal("history 1: Ann", host.StandardOutput.ReadToEnd().Trim());
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
            }

            string log = File.ReadAllText(PluginTests.LogFile(appData));
            // The closing banner's line break must be the literal text \r\n; only the last line
            // ending is a real newline.
            Assert.DoesNotContain("\r", log);
            Assert.EndsWith(@"=====\r\nLogging Stopped" + Environment.NewLine, log);
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(otherFile));
            Directory.Delete(home, true);
        }
    }
}
