/*
 * Runs the command line in-process and captures what it writes to the console. The assembly
 * attribute turns off parallel test runs, because the console writers are shared by the whole
 * process and other test classes reuse Run.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaTec.OCR.Tests
{
    public class CommandLineTests
    {
        /// <summary>Runs the command line as Program.Main does and returns its exit code, output and errors.</summary>
        internal static int Run(out string output, out string error, params string[] args)
        {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            var o = new StringWriter(); var e = new StringWriter();
            Console.SetOut(o); Console.SetError(e);
            // The finally block restores both writers even when Run throws, and only then fills
            // the two out values.
            try { return CommandLine.Run(args); }
            finally { Console.SetOut(oldOut); Console.SetError(oldError); output = o.ToString(); error = e.ToString(); }
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            string output, error;
            Assert.Equal(0, Run(out output, out error, "--help"));
            Assert.Contains("--list-languages", output);
            Assert.Contains("--install-schedule", output);
        }
    }
}
