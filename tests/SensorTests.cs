/*
 * Runs the built programs as separate processes through dotnet, one process per run, and parses
 * whatever each prints to standard output as a single XML element. Sensor runs the ExchangeServer
 * host program with -user and -password appended, while Run can also point the child at another
 * data script through the EXCHANGE_DATA environment variable. Assertions compare result values in
 * channel order, name|id pairs for meta listings, error flags, texts and exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ExchangeSensorPS.Tests
{
    /// <summary>
    /// Starts the sensor as the monitoring host does, one process a run, against the Exchange server stand-in
    /// </summary>
    public class SensorTests
    {
        /// <summary>
        /// Server argument shared by most tests; the DAG and Exchange 2010 tests name other
        /// servers.
        /// </summary>
        private const string Ex01 = "-server=ex01.contoso.test";

        private static (int ExitCode, XElement Xml) Run(string program, string data, params string[] args)
        {
            // Only standard output is captured; standard error goes through to the test run.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            if (data != null)
            {
                // Without data the variable is not set here, so the child sees whatever value the
                // test process has.
                start.Environment["EXCHANGE_DATA"] = Path.Combine(AppContext.BaseDirectory, "data", data);
            }
            using var process = Process.Start(start);
            // Output is read to its end before waiting, so a full pipe cannot block the child
            // while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Parsing throws if the output is not one XML element, so any extra console text fails
            // the test.
            return (process.ExitCode, XElement.Parse(output));
        }

        private static (int ExitCode, XElement Xml) Sensor(params string[] args)
        {
            // Credentials go after the test's own arguments, so every call has them.
            return Run("ExchangeServer", null, args.Concat(new[] { "-user=u", "-password=p" }).ToArray());
        }

        private static string[] Values(XElement xml)
        {
            // Values in document order, which is the order the sensor wrote its channels.
            return xml.Elements("result").Select(r => r.Element("value").Value).ToArray();
        }

        private static string[] Items(XElement xml)
        {
            // Joins name and id with '|' so each meta item compares as one string.
            return xml.Elements("item").Select(i => i.Element("name").Value + "|" + i.Element("id").Value).ToArray();
        }

        [Fact]
        public void MailboxGivesItemCountSizeInBytesAndHoursSinceLogon()
        {
            var (exitCode, xml) = Sensor(Ex01, "-item=mailbox", "-object=5f1d7c2a-0e4b-4c83-9a61-2b7f0c3d9e11");

            Assert.Equal(0, exitCode);
            // Per the test name: item count, size in bytes (1572864 = 1.5 × 1048576) and hours
            // since last logon.
            Assert.Equal(new[] { "1520", "1572864", "2" }, Values(xml));
            Assert.Equal("Ok", xml.Element("text").Value);
        }

        [Fact]
        public void MetaMailboxListsTheMailboxesOfTheServer()
        {
            Assert.Equal(new[] { "Alice Adams|5f1d7c2a-0e4b-4c83-9a61-2b7f0c3d9e11", "Bob Brown|8a3e6b90-47d2-4f1e-b5c8-6d09e2f1a374" },
                Items(Sensor(Ex01, "-item=metamailbox").Xml));
        }

        [Fact]
        public void PublicFolderGivenByIdentityIsReadByItsEntryID()
        {
            // The folder is given by its path \Sales; per the test name, it is then read by its
            // entry ID.
            Assert.Equal(new[] { "245", "3145728", "3" }, Values(Sensor(Ex01, "-item=publicfolder", @"-object=\Sales").Xml));
        }

        [Fact]
        public void MetaPublicFolderNamesFoldersByPathWithoutTheRoot()
        {
            // Names take the form "folder - path", and no item is listed for the root folder.
            Assert.Equal(new[] { @"Sales - \Sales|000000001A447390AA6611CD9BC800AA002FC45A03000000000002", @"EMEA - \Sales\EMEA|000000001A447390AA6611CD9BC800AA002FC45A03000000000003" },
                Items(Sensor(Ex01, "-item=metapublicfolder").Xml));
        }

        [Fact]
        public void MailboxDatabaseGivesSizeValidAndMounted()
        {
            // 2684354560 bytes is 2.5 × 1073741824; the next two values are expected to be the
            // valid and mounted flags, both 1.
            Assert.Equal(new[] { "2684354560", "1", "1" }, Values(Sensor(Ex01, "-item=mailboxdatabase", "-object=0d6a3f52-1b7e-4e9c-a8d4-93c2f5e0b716").Xml));
        }

        [Fact]
        public void MetaDatabasesListsMailboxAndPublicFolderDatabases()
        {
            Assert.Equal(new[] { "DB01|0d6a3f52-1b7e-4e9c-a8d4-93c2f5e0b716", "DB02|7e2c9b41-5a08-4d3f-b61e-0f8a4c2d7e53", "PFDB01|a91f4d07-3c6e-4b25-9f80-d2e7b5c1a638" },
                Items(Sensor(Ex01, "-item=metadatabases").Xml));
        }

        [Fact]
        public void BackupGivesHoursSinceEachBackup()
        {
            Assert.Equal(new[] { "20", "0", "48", "12", "4" }, Values(Sensor(Ex01, "-item=backup", "-object=0d6a3f52-1b7e-4e9c-a8d4-93c2f5e0b716").Xml));
        }

        [Fact]
        public void DagGivesTheCopyStatusOfTheServer()
        {
            // Uses server ex02 so that the copy status comes from that server's copy of DB01.
            Assert.Equal(new[] { "1", "0", "7", "1", "0", "3", "0", "1", "0" }, Values(Sensor("-server=ex02.contoso.test", "-item=dag", "-object=DB01").Xml));
        }

        [Fact]
        public void MetaDatabasesDagListsReplicatedDatabases()
        {
            Assert.Equal(new[] { "DB01|DB01" }, Items(Sensor(Ex01, "-item=metadatabasesdag").Xml));
        }

        [Fact]
        public void QueueSumsMessagesByKind()
        {
            Assert.Equal(new[] { "9", "9", "2", "4" }, Values(Sensor(Ex01, "-item=queue").Xml));
        }

        [Fact]
        public void MetaQueueListsTheTransportServer()
        {
            Assert.Equal(new[] { "EX01|EX01" }, Items(Sensor(Ex01, "-item=metaqueue").Xml));
        }

        [Fact]
        public void UnknownObjectOrItemIsAnError()
        {
            var (exitCode, xml) = Sensor(Ex01, "-item=mailbox", "-object=nope");
            // An unknown object gives exit code 5 and an error document; the text is trimmed
            // because it may carry surrounding whitespace.
            Assert.Equal(5, exitCode);
            Assert.Equal("1", xml.Element("error").Value);
            Assert.Equal("No Mailbox with ID 'nope' found", xml.Element("text").Value.Trim());

            (exitCode, xml) = Sensor(Ex01, "-item=nothing");
            // An unknown item still exits with 0 but writes an error with "No results returned.".
            Assert.Equal(0, exitCode);
            Assert.Equal("1", xml.Element("error").Value);
            Assert.Equal("No results returned.", xml.Element("text").Value);
        }

        [Fact]
        public void UnmountedDatabaseWarnsFailsOrIsRemounted()
        {
            const string db02 = "-object=7e2c9b41-5a08-4d3f-b61e-0f8a4c2d7e53";
            XElement xml = Sensor(Ex01, "-item=mailboxdatabase", db02).Xml;
            // By default an unmounted database only adds a warning to the last result and a note
            // in the text; "-unmount=error" turns it into an error document.
            Assert.Equal("1", xml.Elements("result").Last().Element("warning").Value);
            Assert.Contains("The Database is currently not mounted.", xml.Element("text").Value);

            xml = Sensor(Ex01, "-item=mailboxdatabase", db02, "-unmount=error").Xml;
            Assert.Equal("1", xml.Element("error").Value);

            string log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "exch.log");
            // With "-remount=true" the sensor is expected to try Mount-DataBase and log it to
            // exch.log, even though the debug file is given as .txt.
            xml = Sensor(Ex01, "-item=mailboxdatabase", db02, "-remount=true", "-debugfile=" + log.Replace(".log", ".txt")).Xml;
            Assert.Contains("Trying to remount...", xml.Element("text").Value);
            Assert.Contains("Running script: 'Mount-DataBase -Identity 'DB02''", File.ReadAllText(log));
        }

        [Fact]
        public void Exchange2010DagAddsTheActivationPreferenceChannel()
        {
            // Uses the exchange2010.ps1 data; ten values are expected instead of nine, and the
            // last result is on channel 1.
            XElement xml = Run("ExchangeServer", "exchange2010.ps1", "-server=ex10.contoso.test", "-user=u", "-password=p", "-item=dag", "-object=DB10").Xml;

            Assert.Equal(new[] { "1", "1", "12", "0", "1", "5", "0", "2", "0", "2" }, Values(xml));
            Assert.Equal("1", xml.Elements("result").Last().Element("channel").Value);
        }

        [Fact]
        public void SecpwIsDecodedFromBase64()
        {
            // Padded Base64 is accepted, while the same text without its padding makes the run end
            // with exit code 5.
            Assert.Equal(0, Sensor(Ex01, "-item=queue", "-secpw=c2VjcmV0MQ==").ExitCode);
            Assert.Equal(5, Sensor(Ex01, "-item=queue", "-secpw=c2VjcmV0MQ").ExitCode);
        }

        [Fact]
        public void SensorWithoutWSManPrintsTheConnectionError()
        {
            // Runs ExchangeSensorPS itself against localhost with no WSMan endpoint, so the
            // connection fails and the error text mentions WSMan.
            var (exitCode, xml) = Run("ExchangeSensorPS", null, "-server=localhost", "-user=u", "-password=p", "-item=queue");

            Assert.Equal(5, exitCode);
            Assert.Equal("1", xml.Element("error").Value);
            Assert.Contains("WSMan", xml.Element("text").Value);
        }
    }
}
