/*
 * Runs the program with command-line arguments in a new work folder, then checks the printed text
 * and the files left behind. The cases are: help for no, unknown or stray arguments; a message
 * followed by help when a required input is missing; licence generation without its key file; and
 * the log file name.
 */
using System.IO;
using Xunit;

namespace TblCopy.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Each InlineData set becomes the args array, and the empty one runs the program with no
        /// arguments at all; every case must give the same help text and no exception text.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("/?")]
        [InlineData("/Z")]
        [InlineData("x")]
        public void HelpShowsBannerUsageAndSample(params string[] args)
        {
            string output = ProgramRunner.Run(ProgramRunner.NewWorkFolder(), args);

            Assert.StartsWith("TblCopy v", output);
            Assert.Contains("/S<source connection string>", output);
            Assert.Contains("ConfigurationSettings.xml Format", output);
            Assert.Contains("<DynamicMigration>", output);
            Assert.DoesNotContain("Exception", output);
        }

        /// <summary>
        /// The first InlineData value is the expected opening message and the rest are the
        /// arguments, each set missing one required input, e.g. the first has a target and an
        /// expression but no source; help must still follow.
        /// </summary>
        [Theory]
        [InlineData("Source connection string not provided", "/Tt", "/Ee")]
        [InlineData("Target connection string not provided", "/Ss", "/Ee")]
        [InlineData("Neither expression nor configuration file provided.", "/Ss", "/Tt")]
        [InlineData("Config file does not exists.", "/Ss", "/Tt", "/Fmissing.xml")]
        public void InvalidArgumentsGiveMessageThenHelp(string message, params string[] args)
        {
            string output = ProgramRunner.Run(ProgramRunner.NewWorkFolder(), args);

            Assert.StartsWith(message, output.Trim());
            Assert.Contains("/T<target connection string>", output);
        }

        [Fact]
        public void LicenceGenerationNeedsThePrivateKeyFile()
        {
            string folder = ProgramRunner.NewWorkFolder();

            string output = ProgramRunner.Run(folder, "/Amydb");

            // The run must fail before writing anything, so tblcopy.keys must not appear in the
            // work folder.
            Assert.Contains("Could not open the required 'license\\tblcopy_private.xml' file.", output);
            Assert.False(File.Exists(Path.Combine(folder, "tblcopy.keys")));
        }

        [Fact]
        public void LogFileNameKeepsOneSuffix()
        {
            string folder = ProgramRunner.NewWorkFolder();

            ProgramRunner.Run(folder, "/Lrun.txt", "/Tt", "/Ee");

            // The run fails on the missing source, yet its message must still reach the file named
            // by /L, under that exact name and not one with a doubled dot.
            Assert.Contains("Source connection string not provided", File.ReadAllText(Path.Combine(folder, "run.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "run..txt")));
        }
    }
}
