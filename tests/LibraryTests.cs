/*
 * Checks the library pieces directly in the test process: argument parsing and its error messages,
 * escaping, number formatting and the layout of Prtg and PrtgMeta output, the logger built from a
 * -debugfile setting, and the text written by DebugParsePObjecttoFile for PowerShell objects.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Xml.Linq;
using Lordalix.Config;
using Lordalix.Xml;
using Xunit;

namespace ExchangeSensorPS.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Each test gets a new Config instead of Config.Instance, so parsed values never carry
        /// over between tests.
        /// </summary>
        private static Config NewConfig()
        {
            var config = new Config();
            config.Items.Add(new ConfigItem("server", "server", "The host address of the exchange server", mandatory: true));
            // The range 1 to 65535 lets "abc" fail the number check and "65536" fail the range
            // check, and both messages name '-port'.
            config.Items.Add(new ConfigItemInteger("port", "port", "The port of the exchange server", mandatory: false) { Minimum = 1, Maximum = 65535 });
            config.Items.Add(new ConfigItem("Encrypted Password", "secpw", "Password as Base64 String", mandatory: false));
            config.Items.Add(new ConfigItem("Debugfile", "debugfile", "Path to debug log", mandatory: false));
            return config;
        }

        [Theory]
        [InlineData("-port=443", "'-server'")]
        [InlineData("-server=ex01 -port=abc", "'-port'")]
        [InlineData("-server=ex01 -port=65536", "'-port'")]
        public void ParseArgumentsRejectsMissingOrInvalidParameters(string args, string named)
        {
            // Each case's string is split on spaces into separate arguments; in the first case the
            // port is valid but server is absent, so the mandatory check names '-server'.
            Assert.False(NewConfig().parseArguments(args.Split(' '), out string errorMessage));
            Assert.Contains(named, errorMessage);
        }

        [Fact]
        public void ParseArgumentsKeepsAllAfterTheFirstEquals()
        {
            var config = NewConfig();

            // The value is split at the first '=' only, so both trailing '=' of "cD1x==" stay in
            // the password.
            Assert.True(config.parseArguments(new[] { "-server=ex01", "-port=5985", "-secpw=cD1x==" }, out _));
            Assert.Equal("cD1x==", config["Encrypted Password"]);
            // The indexer finds "port" from "PORT" because lookup ignores case, and it returns the
            // parsed int 5985, not the text.
            Assert.Equal(5985, config["PORT"]);
        }

        [Fact]
        public void ResultsAreWrittenEscapedWithFloatWarningAndUnsetValues()
        {
            var prtg = new Prtg("Ok \"DB\" <1> & more");
            prtg.Results.Add(new Result(1, 42));
            prtg.Results.Add(new Result(2) { FloatValue = 2.5, Warning = true });
            prtg.Results.Add(new Result(3));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The de-DE culture writes decimals with a comma, so this checks that 2.5 still comes
            // out as "2.5"; the finally block restores the culture whatever happens.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            XElement xml;
            try
            {
                // Parsing the output proves it is well-formed XML despite the quotes, '<' and '&'
                // in the text.
                xml = XElement.Parse(prtg.ToString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal("Ok \"DB\" <1> & more", xml.Element("text").Value);
            // Compared without formatting so that indentation does not matter; result 3 has no
            // value set and shows 0.
            Assert.Equal(new[] { "<result><channel>1</channel><value>42</value></result>", "<result><channel>2</channel><value>2.5</value><float>1</float><warning>1</warning></result>", "<result><channel>3</channel><value>0</value></result>" },
                xml.Elements("result").Select(r => r.ToString(SaveOptions.DisableFormatting)));
        }

        [Fact]
        public void ErrorDocumentHoldsOnlyErrorAndText()
        {
            var prtg = new Prtg("No results returned.") { Error = true };
            // This result is added but must not appear, because Error is set.
            prtg.Results.Add(new Result(1, 42));

            Assert.Equal("<prtg><error>1</error><text>No results returned.</text></prtg>", XElement.Parse(prtg.ToString()).ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void MetaItemsAreWrittenWithLowerCaseNames()
        {
            var meta = new PrtgMeta();
            // Keys are given capitalised here and are expected as name and id in the output.
            meta.Items.Add(new MetaItem { Properties = { ["Name"] = "EX01", ["Id"] = "EX01" } });
            // "\\" in C# is one backslash, so the written name is "Sales - \Sales".
            meta.Items.Add(new MetaItem { Properties = { ["name"] = "Sales - \\Sales", ["id"] = "0002" } });

            Assert.Equal("<prtg><item><name>EX01</name><id>EX01</id></item><item><name>Sales - \\Sales</name><id>0002</id></item></prtg>", XElement.Parse(meta.ToString()).ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void DebugfileLogsToItsLogFile()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var config = NewConfig();
            // The path ends in .txt, yet the log is read from exch.log in the same folder: the
            // test expects the logger to write to a .log file there.
            config.parseArguments(new[] { "-server=ex01", $"-debugfile={folder}/exch.txt" }, out _);

            Utils.CreateLogger(config).Debug("debug line");

            string log = File.ReadAllText(Path.Combine(folder, "exch.log"));
            Assert.Contains("[Info] #################### BEGIN ####################", log);
            // Expects a BEGIN line at Info when the logger is created, and Debug lines to be kept
            // once a debug file is given.
            Assert.Contains("[Debug] debug line", log);
        }

        [Fact]
        public void DebugParsePObjecttoFileWritesEachObjectWithItsProperties()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "objects.txt");
            var first = new PSObject();
            first.Properties.Add(new PSNoteProperty("Name", "DB01"));
            first.Properties.Add(new PSNoteProperty("Mounted", true));
            var second = new PSObject();
            second.Properties.Add(new PSNoteProperty("Name", "DB02"));

            // Expects one block per object, with "├─" before each property but the last and "└─"
            // before the last; the second object's only property is its last.
            ExchangeSensorProgram.DebugParsePObjecttoFile(new Collection<PSObject> { first, second }, file);

            string text = File.ReadAllText(file);
            Assert.Contains("├─ Name: DB01", text);
            Assert.Contains("└─ Mounted: True", text);
            Assert.Contains("└─ Name: DB02", text);
        }
    }
}
