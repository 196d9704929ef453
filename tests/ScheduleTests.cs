/*
 * Tests installing and removing a daily scheduled batch through the command line. The constructor,
 * which xUnit runs again for every test, points SCHTASKS_FOLDER at a tasks folder inside a fresh
 * test folder and creates the input folder. The tests then read each registered task as a file in
 * that tasks folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace WelsaTec.OCR.Tests
{
    /// <summary>--install-schedule and --remove-schedule, with the schtasks stand-in keeping its tasks in a temp folder.</summary>
    public class ScheduleTests
    {
        readonly string folder = TestFiles.Folder(), tasks;

        public ScheduleTests()
        {
            tasks = Path.Combine(folder, "tasks");
            Environment.SetEnvironmentVariable("SCHTASKS_FOLDER", tasks);
            Directory.CreateDirectory(Path.Combine(folder, "in"));
        }

        /// <summary>
        /// A tasks folder that does not exist yet means no tasks are registered.
        /// </summary>
        string[] Tasks() { return Directory.Exists(tasks) ? Directory.GetFiles(tasks) : new string[0]; }

        [Fact]
        public void InstallWritesTheDailyBatchAndRemoveDeletesIt()
        {
            string input = Path.Combine(folder, "in"), target = Path.Combine(folder, "out"), output, error;
            Assert.Equal(0, CommandLineTests.Run(out output, out error, "--install-schedule", input, target, "06:45", "--format", "JSON", "--language", "en-US", "--recursive", "--black-white", "--quality", "75"));
            Assert.StartsWith("Scheduled WelsaTec OCR - in-", output);
            // The task definition is UTF-16 XML in the Task Scheduler namespace.
            XDocument task = XDocument.Parse(File.ReadAllText(Assert.Single(Tasks()), Encoding.Unicode));
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            // The first run is set for tomorrow at the given time.
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "T06:45:00", task.Descendants(ns + "StartBoundary").Single().Value);
            // The stored arguments turn the install options into a batch run, adding --resume and
            // --pages all. Options with values are quoted and flags are not.
            Assert.Equal("--batch \"" + input + "\" --output-dir \"" + target + "\" --resume --format \"JSON\" --language \"en-US\" --pages \"all\" --recursive --black-white --quality \"75\"",
                task.Descendants(ns + "Arguments").Single().Value);

            Assert.Equal(0, CommandLineTests.Run(out output, out error, "--remove-schedule", input));
            Assert.StartsWith("Removed WelsaTec OCR - in-", output);
            Assert.Empty(Tasks());
            // Removing a task that no longer exists exits 2 with a file-not-found error.
            Assert.Equal(2, CommandLineTests.Run(out output, out error, "--remove-schedule", input));
            Assert.Contains("ERROR: The system cannot find the file specified.", error);
        }

        [Theory]
        [InlineData("in", "25:30")]
        [InlineData("missing", "06:45")]
        public void BadTimeOrMissingFolderInstallsNothing(string input, string time)
        {
            string output, error;
            // Hour 25 and a missing input folder both exit 2, name the HH:mm format in the error,
            // and register no task.
            Assert.Equal(2, CommandLineTests.Run(out output, out error, "--install-schedule", Path.Combine(folder, input), Path.Combine(folder, "out"), time));
            Assert.Contains("HH:mm", error);
            Assert.Empty(Tasks());
        }
    }
}
