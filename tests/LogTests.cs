/*
 * Gives every test class here a private temporary working directory, then checks Log's save and
 * load round trip and its console export. The assembly attribute turns off parallel runs. Both the
 * working directory and Console.Out are process-wide, so two tests changing them at once would
 * clash.
 */
using GARRETRA.RemoteSign.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARRETRA.RemoteSign.Tests
{
    /// <summary>
    /// Runs each test in a fresh temporary working directory, since the data files are relative paths.
    /// </summary>
    public abstract class WorkingDirectoryTest : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this is the directory in use
        /// before the move into Dir, and Dispose can return to it.
        /// </summary>
        private readonly string _previous = Environment.CurrentDirectory;
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected WorkingDirectoryTest()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
            // The working directory is restored first, so the process does not keep pointing into
            // the folder being removed; the recursive delete clears whatever the test wrote.
            Directory.Delete(Dir, true);
        }
    }

    public class LogTests : WorkingDirectoryTest
    {
        [Fact]
        public void SavedLogLoadsBack_MissingLogLoadsEmpty()
        {
            // Runs in the new empty directory, so no log file exists yet and LoadLog must return
            // an empty list rather than throw.
            Assert.Empty(Log.LoadLog());

            // The accented message checks that non-ASCII text survives the trip through the file.
            Log.SaveLog(new List<Log.LogItem> { new Log.LogItem("első", "2026-12-01"), new Log.LogItem("second", "2026-12-02") });
            List<Log.LogItem> loaded = Log.LoadLog();

            Assert.Equal(new[] { "első", "second" }, loaded.ConvertAll(i => i.Message));
            Assert.Equal(new[] { "2026-12-01", "2026-12-02" }, loaded.ConvertAll(i => i.Date));
        }

        [Fact]
        public void ExportPrintsHeaderThenOneRowAnItem_AndFiresEvents()
        {
            Log log = new Log();
            int exported = 0, finished = 0;
            List<string> errors = new List<string>();
            log.OnItemExported += (s, e) => exported++;
            log.OnExportFinished += (s, e) => finished++;
            log.OnErrorOccured += (s, e) => errors.Add(e);

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Export writes to the console, so its output is captured here; the finally block puts
            // the real writer back even if Export throws.
            Console.SetOut(output);
            try
            {
                log.Export(new List<Log.LogItem> { new Log.LogItem("a", "d1"), new Log.LogItem("b", "d2"), new Log.LogItem("c", "d3") });
            }
            finally
            {
                Console.SetOut(console);
            }

            // RemoveEmptyEntries drops blank lines, so the check covers the title, the header, one
            // tab-separated row per item and the closing sheet name, in that order.
            Assert.Equal(new[] { "eFOKI aláíráskezelő napló", "Esemény\tDátum", "a\td1", "b\td2", "c\td3", "Sheet1" },
                output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(3, exported);
            Assert.Equal(1, finished);
            Assert.Empty(errors);

            // A null list is reported through OnErrorOccured instead of throwing, and
            // OnExportFinished does not fire again, so finished stays 1.
            log.Export(null);
            Assert.Single(errors);
            Assert.Equal(1, finished);
        }
    }
}
