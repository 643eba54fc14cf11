/*
 * Exercises the helpers that reach outside the process. These are the cache with its event log
 * entries, mail sending through a local SMTP server, and the IP location lookup through a local
 * HTTP server. The mail and location servers are started inside the test and stopped in a finally
 * block. A failing assertion therefore does not leave them running or holding their ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;
using Helper;
using Helper.WebHelper;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The helpers that use the cache and event log, an SMTP server and the IP location service.</summary>
    public class ServiceHelperTests
    {
        public ServiceHelperTests()
        {
            Env.Request();
        }

        [Fact]
        public void Cache_AddsReadsAndRemovesWithEventLogEntries()
        {
            string logDir = Path.Combine(Env.DataDir, "eventlog");
            // Points Mono's event log at a folder of files under the data directory, so the
            // entries the cache writes can be read back below.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
            var cache = new CacheHelper();
            cache.AddToCache(new[] { 1, 2 }, "numbers");
            // ReadCache returns the stored array, and after RemoveCache it returns null.
            Assert.Equal(new[] { 1, 2 }, cache.ReadCache("numbers"));
            cache.RemoveCache("numbers");
            Assert.Null(cache.ReadCache("numbers"));

            var entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
            // Adding writes an entry with id 3344 that names the key; removal writes id 3345 with
            // the key and the reason Removed.
            Assert.Contains(entries, e => e.InstanceId == 3344 && e.Message == "Local Cache Added: numbers");
            Assert.Contains(entries, e => e.InstanceId == 3345 && e.Message.Contains("CacheItemName: numbers") && e.Message.Contains("Reason: Removed"));
        }
    
        /// <summary>
        /// Starts a mail server that stores each message as a file in a new folder, then runs pSend
        /// and returns the text of every delivered message.
        /// </summary>
        private static string[] Mails(Action pSend)
        {
            string maildir = Path.Combine(Env.DataDir, "mail-" + Guid.NewGuid().ToString("N"));
            // The Mailbox handler writes a Maildir, where delivered messages land in the new
            // subfolder that is read at the end.
            var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:52525 -c aiosmtpd.handlers.Mailbox " + maildir) { UseShellExecute = false });
            try
            {
                // Polls up to 100 times, 100 ms apart, until the port accepts a connection. If it
                // never does, the loop just ends and pSend meets a closed port.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", 52525).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                pSend();
                return Directory.GetFiles(Path.Combine(maildir, "new")).Select(File.ReadAllText).ToArray();
            }
            finally
            {
                // Killing the process and waiting for it frees port 52525 for the next test.
                smtp.Kill();
                smtp.WaitForExit();
            }
        }

        [Fact]
        public void SendMail_DeliversTheSimpleFormWithPriorityAndAttachment()
        {
            // The server password setting is stored encrypted, in the same machine-scope form that
            // Utility.Decrypt reads.
            Env.Set("MailServerUserPassword", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine)));
            string attachment = Path.Combine(Env.DataDir, "report.txt");
            File.WriteAllText(attachment, "attached text");
            // High priority shows up as the X-Priority: 1 header, and the attachment's file name
            // appears in the message.
            string[] mails = Mails(() => MailHelper.SendMail("to@backend.test", "Report", "<b>body</b>", MailPriority.High, attachment));
            string mail = Assert.Single(mails);
            // The sender is not passed in the call, so it comes from the settings.
            Assert.Contains("From: sender@backend.test", mail);
            Assert.Contains("Subject: Report", mail);
            Assert.Contains("X-Priority: 1", mail);
            Assert.Contains("report.txt", mail);
        }

        [Fact]
        public void SendMail_DeliversMailParametersWithListsAndASenderOfItsOwn()
        {
            // The parameters name their own server; the setting's server is not there.
            Env.Set("MailServerName", "");
            // Setting IsFromPasswordEncripted to false makes FromPassword be used as written. To
            // and TOs, CC and BCCs are each given, so both forms of recipient are checked.
            var parameters = new MailParameters
            {
                MailServerName = "127.0.0.1", From = "own@backend.test", FromPassword = "plain", IsFromPasswordEncripted = false, FromDisplayName = "Own",
                To = "a@backend.test", CC = "b@backend.test", Subject = "Lists", Body = "text", IsBodyHtml = false,
                TOs = new MailAddressCollection { "c@backend.test" }, BCCs = new MailAddressCollection { "d@backend.test" },
                Attachments = new System.Collections.Generic.List<Attachment> { Attachment.CreateAttachmentFromString("inline", "note.txt") }
            };
            string mail;
            // The finally puts the server setting back so later mail tests can still find it.
            try { mail = Assert.Single(Mails(() => MailHelper.SendMail(parameters))); }
            finally { Env.Set("MailServerName", "127.0.0.1"); }
            // FromDisplayName is quoted in front of the address in the From header.
            Assert.Contains("From: \"Own\" <own@backend.test>", mail);
            Assert.Contains("a@backend.test", mail);
            Assert.Contains("c@backend.test", mail);
            Assert.Contains("Cc: b@backend.test", mail);
            Assert.Contains("note.txt", mail);
        }

        [Fact]
        public void GetIPLocationInfo_ReadsTheServiceAnswer()
        {
            // Starts an HTTP server on port 52580 that answers from ranges.csv; the setting below
            // points the helper at it.
            var server = new Stubs.IPLocation.IPLocationServer(52580, Path.Combine(Env.OutputDir, "ranges.csv"));
            server.Start();
            try
            {
                Env.Set("IPLocationServiceAddress", "http://127.0.0.1:52580/ip2phrase.asp");
                IPHelper.IPLocation location = IPHelper.Instance.GetIPLocationInfo();
                Assert.Equal(new[] { "127.0.0.1", "Local Network", "LO", "Loopback", "Localhost", "Loopback" },
                    new[] { location.IPAddress, location.Country, location.CountryShort, location.Region, location.City, location.Isp });
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
