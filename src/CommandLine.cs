/*
 * Parses command-line arguments and runs one mode: help, language listing, schedule removal or
 * installation, folder watching, batch, or single-file OCR. Every recognizing mode goes through
 * Recognize, which makes a fresh temporary cache folder, runs the broker and turns its results
 * into OcrPage objects for ExportWriter; the caller then deletes that folder through Cleanup.
 * Watch mode polls a folder and reruns RunBatch with rewritten arguments whenever the folder's
 * files change. Batch and watch can append JSON Lines progress events through Emit. Any exception
 * that reaches Run becomes exit code 2, while a batch with failed files returns 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace WelsaTec.OCR
{
    internal static class CommandLine
    {
        /// <summary>
        /// Default input extensions, compared case-insensitively. Batch uses them when
        /// --include-ext is absent, and watch always uses them to build its change signature.
        /// </summary>
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".pdf" };

        /// <summary>
        /// Mode checks run in a fixed order, so when several mode flags are given, the earlier
        /// check wins: install-schedule before watch, watch before batch, batch before --ocr. Help
        /// and language listing return before a language is needed.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                var broker = new OcrEngineBroker();
                if (args.Contains("--help") || args.Contains("-h"))
                {
                    Console.WriteLine("WelsaTec OCR\n  --list-languages\n  --ocr <input> --output <file> [--format TXT|DOCX|XLSX|PDF|PDFA|hOCR|ALTO]\n  --batch <folder> --output-dir <folder> [--recursive] [--resume] [--retries 0-5]\n  --watch <folder> --output-dir <folder> [--watch-seconds N] [--cancel-file path]\n  --install-schedule <input-folder> <output-folder> <HH:mm>\n  --remove-schedule <input-folder>\nOptions: --language en-US --pages 1-3,5,8- --include-ext png,pdf --exclude-contains text --enhance --deskew --perspective --crop-white --grayscale --black-white --denoise --target-dpi 150|300|600 --quality 60-100 --progress-jsonl <file> --save-project <file>");
                    return 0;
                }
                if (args.Contains("--list-languages"))
                {
                    foreach (var installed in broker.ListLanguages()) Console.WriteLine(installed.tag + "\t" + installed.name);
                    return 0;
                }
                // Removal is handled before the language is resolved, so it works even when no OCR
                // language is installed.
                int remove = Array.IndexOf(args, "--remove-schedule");
                if (remove >= 0) return RemoveSchedule(args, remove);
                // When --language is absent, the first language the broker lists becomes the
                // default.
                var first = broker.ListLanguages().FirstOrDefault();
                string language = Value(args, "--language") ?? (first == null ? null : first.tag);
                if (string.IsNullOrEmpty(language)) throw new InvalidOperationException("No Windows OCR language is installed.");
                // The format is normalized before any mode runs, so an unknown format fails every
                // mode with exit code 2.
                string format = NormalizeFormat(Value(args, "--format") ?? "TXT");
                // Options are parsed before the schedule, watch and batch branches, so an
                // out-of-range --target-dpi or --quality fails those modes too. Target DPI accepts
                // any integer from 0 to 600 and is 0 when absent; quality defaults to 90 within 60
                // to 100.
                var options = new PreprocessOptions
                {
                    AutoEnhance = args.Contains("--enhance"),
                    Deskew = args.Contains("--deskew"),
                    Perspective = args.Contains("--perspective"),
                    CropWhite = args.Contains("--crop-white"),
                    Grayscale = args.Contains("--grayscale"),
                    BlackWhite = args.Contains("--black-white"),
                    Denoise = args.Contains("--denoise"),
                    TargetDpi = Number(Value(args, "--target-dpi"), 0, 0, 600),
                    JpegQuality = Number(Value(args, "--quality"), 90, 60, 100)
                };
                int installIndex = Array.IndexOf(args, "--install-schedule");
                if (installIndex >= 0) return InstallSchedule(args, installIndex, language, format);
                int watch = Array.IndexOf(args, "--watch");
                if (watch >= 0) return RunWatch(args, watch, broker, language, format, options);
                int batch = Array.IndexOf(args, "--batch");
                if (batch >= 0) return RunBatch(args, batch, broker, language, format, options);
                // Both --ocr and --output must be followed by a value, or the syntax error is
                // raised.
                int input = Array.IndexOf(args, "--ocr"), output = Array.IndexOf(args, "--output");
                if (input < 0 || input + 1 >= args.Length || output < 0 || output + 1 >= args.Length)
                    throw new ArgumentException("Use --help for command-line syntax.");
                var document = Recognize(broker, args[input + 1], language, options, Value(args, "--pages") ?? "all");
                // The cache folder is deleted only after export and the optional project save have
                // finished, whether or not they succeed.
                try
                {
                    ExportWriter.Save(args[output + 1], format, document.Pages);
                    string projectPath = Value(args, "--save-project");
                    if (!string.IsNullOrEmpty(projectPath)) ProjectStore.Save(projectPath, document.Pages);
                    Console.WriteLine("Saved " + document.Pages.Count + " page(s) to " + Path.GetFullPath(args[output + 1]));
                    return 0;
                }
                finally { Cleanup(document.CacheFolder); }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 2;
            }
        }

        /// <summary>
        /// Returns 0 when every file succeeded or was skipped, and 3 when any file failed.
        /// Exceptions thrown during setup, such as a missing folder, no matching files or a bad
        /// --retries value, go to the caller.
        /// </summary>
        private static int RunBatch(string[] args, int index, OcrEngineBroker engine, string language,
            string format, PreprocessOptions options)
        {
            if (index + 1 >= args.Length) throw new ArgumentException("--batch requires an input folder.");
            string folder = Path.GetFullPath(args[index + 1]), outputRoot = Value(args, "--output-dir");
            string progressPath = Value(args, "--progress-jsonl");
            string includeExtensions = Value(args, "--include-ext");
            string exclude = Value(args, "--exclude-contains");
            int retryCount = 0; string retryText = Value(args, "--retries");
            // An absent --retries means no retries. A non-numeric value or one outside 0 to 5
            // throws.
            if (!string.IsNullOrEmpty(retryText) && (!int.TryParse(retryText, out retryCount) || retryCount < 0 || retryCount > 5))
                throw new ArgumentException("--retries must be from 0 to 5.");
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            if (string.IsNullOrEmpty(outputRoot)) throw new ArgumentException("--output-dir is required for batch mode.");
            outputRoot = Path.GetFullPath(outputRoot); Directory.CreateDirectory(outputRoot);
            var option = args.Contains("--recursive") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Entries may be split by commas, semicolons or spaces, and a leading dot is added
            // when missing. For example, "png, .PDF" becomes ".png" and ".PDF", which match
            // case-insensitively.
            string[] allowed = string.IsNullOrWhiteSpace(includeExtensions) ? Extensions :
                includeExtensions.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.StartsWith(".") ? x : "." + x).ToArray();
            // The exclusion text is matched case-insensitively anywhere in the full path, folders
            // included. For example, "draft" excludes C:\In\drafts\a.png. Files are sorted
            // case-insensitively, so they are processed in a repeatable order.
            var files = Directory.GetFiles(folder, "*", option)
                .Where(p => allowed.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase) &&
                    (string.IsNullOrEmpty(exclude) || p.IndexOf(exclude, StringComparison.OrdinalIgnoreCase) < 0))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
            if (files.Length == 0) throw new InvalidOperationException("No supported images or PDFs were found.");
            int ok = 0, failed = 0;
            Emit(progressPath, "batch-start", null, null, true, files.Length.ToString());
            foreach (var input in files)
            {
                // Subfolders are mirrored under the output root only in recursive mode. For
                // example, input folder C:\In and file C:\In\A\b.png give relative folder "A", so
                // the output goes to C:\Out\A\b plus the format's extension.
                string relative = args.Contains("--recursive") ? Path.GetDirectoryName(Relative(folder, input)) : "";
                string directory = string.IsNullOrEmpty(relative) ? outputRoot : Path.Combine(outputRoot, relative);
                Directory.CreateDirectory(directory);
                string output = Path.Combine(directory, Path.GetFileNameWithoutExtension(input) + ExportWriter.Extension(format));
                // Resume skips an output that already exists and is non-empty, and counts it as
                // ok. A zero-length output is processed again.
                if (args.Contains("--resume") && File.Exists(output) && new FileInfo(output).Length > 0) { Console.WriteLine("SKIP\t" + input); Emit(progressPath, "item-skip", input, output, true, "resume"); ok++; continue; }
                bool success = false; Exception lastError = null;
                Emit(progressPath, "item-start", input, output, true, null);
                // Each file gets retryCount + 1 attempts. With --retries 2, up to three attempts
                // run, with waits of 250 ms after the first failure and 500 ms after the second.
                // No wait follows the last attempt.
                for (int attempt = 0; attempt <= retryCount && !success; attempt++)
                {
                // The document is declared per attempt, so each attempt deletes its own cache.
                // When Recognize throws, it has already removed its cache and item stays null.
                RecognizedDocument item = null;
                try
                {
                    item = Recognize(engine, input, language, options, Value(args, "--pages") ?? "all");
                    ExportWriter.Save(output, format, item.Pages);
                    Console.WriteLine("OK\t" + input + "\t" + output + "\t" + item.Pages.Count);
                    Emit(progressPath, "item-complete", input, output, true, item.Pages.Count + ";attempt=" + (attempt + 1));
                    ok++; success = true;
                }
                catch (Exception error) { lastError = error; if (attempt < retryCount) { Emit(progressPath, "item-retry", input, output, false, "attempt=" + (attempt + 1) + ";" + error.Message.Replace('\t', ' ')); System.Threading.Thread.Sleep(250 * (attempt + 1)); } }
                finally { if (item != null) Cleanup(item.CacheFolder); }
                }
                if (!success)
                {
                    // Tabs are replaced so the tab-separated FAIL line keeps exactly three fields.
                    string message = (lastError == null ? "Unknown recognition failure." : lastError.Message).Replace('\t', ' ');
                    Console.Error.WriteLine("FAIL\t" + input + "\t" + message); Emit(progressPath, "item-failed", input, output, false, message); failed++;
                }
            }
            // Files skipped by resume are counted in ok, so ok plus failed always equals total.
            Console.WriteLine("SUMMARY\tok=" + ok + "\tfailed=" + failed + "\ttotal=" + files.Length);
            Emit(progressPath, "batch-complete", null, null, failed == 0, "ok=" + ok + ";failed=" + failed + ";total=" + files.Length);
            return failed == 0 ? 0 : 3;
        }

        /// <summary>
        /// Registers a Windows scheduled task that runs this same executable daily in batch mode
        /// with --resume, using the language and normalized format that Run resolved. The input
        /// folder must already exist; the output folder is created.
        /// </summary>
        private static int InstallSchedule(string[] args, int index, string language, string format)
        {
            if (index + 3 >= args.Length) throw new ArgumentException("--install-schedule requires <input-folder> <output-folder> <HH:mm>.");
            string input = Path.GetFullPath(args[index + 1]), output = Path.GetFullPath(args[index + 2]);
            DateTime time;
            if (!Directory.Exists(input) || !DateTime.TryParseExact(args[index + 3], "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out time))
                throw new ArgumentException("Use an existing input folder and a 24-hour HH:mm time.");
            Directory.CreateDirectory(output);
            string executable = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string taskName = ScheduleName(input);
            string file = Path.Combine(Path.GetTempPath(), "WelsaTec-OCR-schedule-" + Guid.NewGuid().ToString("N") + ".xml");
            // The first run is always tomorrow, even when today's time has not yet passed. For
            // example, "02:30" starts tomorrow at 02:30 local time.
            DateTime start = DateTime.Today.AddDays(1).Add(time.TimeOfDay);
            string startBoundary = start.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            string pages = Value(args, "--pages") ?? "all";
            // Each value is quoted so that paths containing spaces survive as single arguments.
            string arguments = "--batch \"" + input + "\" --output-dir \"" + output + "\" --resume --format \"" + format + "\" --language \"" + language + "\" --pages \"" + pages + "\"";
            // Only these flags and the two numeric options are copied into the task.
            // --include-ext, --exclude-contains, --retries and --progress-jsonl are not forwarded.
            foreach (string flag in new[] { "--recursive", "--enhance", "--deskew", "--perspective", "--crop-white", "--grayscale", "--black-white", "--denoise" })
                if (args.Contains(flag)) arguments += " " + flag;
            foreach (string option in new[] { "--target-dpi", "--quality" })
            {
                var value = Value(args, option);
                if (!string.IsNullOrWhiteSpace(value)) arguments += " " + option + " \"" + value + "\"";
            }
            // Escapes the executable path and arguments for XML text content; a null result
            // becomes empty.
            Func<string, string> esc = v => System.Security.SecurityElement.Escape(v) ?? "";
            // The task fires every day and runs in the user's interactive session at least
            // privilege. It skips a new run while one is still active, runs a missed start once
            // the machine is available, and is limited to 12 hours.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><RegistrationInfo><Description>WelsaTec OCR daily unattended batch</Description></RegistrationInfo><Triggers><CalendarTrigger><StartBoundary>" + startBoundary + "</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers><Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT12H</ExecutionTimeLimit><Enabled>true</Enabled></Settings><Actions Context=\"Author\"><Exec><Command>" + esc(executable) + "</Command><Arguments>" + esc(arguments) + "</Arguments></Exec></Actions></Task>";
            // The temporary XML file is deleted afterward whether or not registration succeeds.
            try
            {
                // UTF-16 encoding matches the encoding declared in the XML header.
                File.WriteAllText(file, xml, System.Text.Encoding.Unicode);
                // /F replaces any existing task with the same name, so reinstalling for the same
                // folder updates its schedule.
                var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe", "/Create /TN \"" + taskName + "\" /XML \"" + file + "\" /F") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var process = System.Diagnostics.Process.Start(psi))
                {
                    // Both redirected streams are read before WaitForExit. Waiting first could
                    // block while schtasks fills a pipe that nobody drains.
                    string outputText = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // On failure, the message is schtasks' error output, or its standard output
                    // when the error output is blank.
                    if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? outputText : error);
                }
                Console.WriteLine("Scheduled " + taskName);
                return 0;
            }
            finally { try { File.Delete(file); } catch { } }
        }

        /// <summary>
        /// Polls the folder every 500 ms. It stops when the deadline passes or the cancel file
        /// exists. An exception from RunBatch ends the loop and reaches Run.
        /// </summary>
        private static int RunWatch(string[] args, int index, OcrEngineBroker engine, string language,
            string format, PreprocessOptions options)
        {
            if (index + 1 >= args.Length) throw new ArgumentException("--watch requires an input folder.");
            string folder = Path.GetFullPath(args[index + 1]);
            string cancelPath = Value(args, "--cancel-file");
            string secondsText = Value(args, "--watch-seconds");
            // A missing or non-numeric --watch-seconds leaves 0, which means the watch continues
            // until the cancel file appears.
            int watchSeconds = 0; int.TryParse(secondsText, out watchSeconds);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            // Reuses the batch logic by renaming the mode flag and forcing resume, so files
            // already converted are skipped on later passes. For example, "--watch C:\In
            // --output-dir C:\Out" becomes "--batch C:\In --output-dir C:\Out --resume".
            string[] batchArgs = args.Select(x => x == "--watch" ? "--batch" : x)
                .Concat(args.Contains("--resume") ? new string[0] : new[] { "--resume" }).ToArray();
            DateTime deadline = watchSeconds > 0 ? DateTime.UtcNow.AddSeconds(watchSeconds) : DateTime.MaxValue;
            string last = null;
            Emit(Value(args, "--progress-jsonl"), "watch-start", folder, null, true, watchSeconds > 0 ? watchSeconds.ToString() : "continuous");
            while (DateTime.UtcNow < deadline && (string.IsNullOrEmpty(cancelPath) || !File.Exists(cancelPath)))
            {
                // The signature combines each file's path, size and last-write ticks. An added,
                // removed, resized or rewritten file changes it.
                string signature = string.Join("|", Directory.GetFiles(folder, "*",
                    args.Contains("--recursive") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(p => Extensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(p => p).Select(p => p + ":" + new FileInfo(p).Length + ":" + File.GetLastWriteTimeUtc(p).Ticks));
                // An empty folder never triggers a batch. Because last starts as null, the first
                // non-empty scan always triggers one.
                if (signature.Length > 0 && signature != last)
                {
                    last = signature;
                    int batchIndex = Array.IndexOf(batchArgs, "--batch");
                    // The batch's exit code is ignored, so failed files do not stop the watch.
                    RunBatch(batchArgs, batchIndex, engine, language, format, options);
                }
                System.Threading.Thread.Sleep(500);
            }
            // The stop reason is "cancel-file" if that file exists at exit, otherwise "timeout".
            Emit(Value(args, "--progress-jsonl"), "watch-stop", folder, null, true, !string.IsNullOrEmpty(cancelPath) && File.Exists(cancelPath) ? "cancel-file" : "timeout");
            return 0;
        }

        /// <summary>
        /// Does nothing when no progress path was given. Otherwise it creates the parent folder and
        /// appends one JSON object per line in UTF-8 without a byte order mark. The timestamp uses
        /// the round-trip "o" format.
        /// </summary>
        private static void Emit(string path, string type, string input, string output, bool ok, string message)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string parent = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // JavaScriptSerializer quotes and escapes strings and writes null values as JSON null.
            Func<string, string> json = value => new JavaScriptSerializer().Serialize(value);
            File.AppendAllText(path, "{\"timeUtc\":" + json(DateTime.UtcNow.ToString("o")) +
                ",\"event\":" + json(type) + ",\"ok\":" + (ok ? "true" : "false") +
                ",\"input\":" + json(input) + ",\"output\":" + json(output) + ",\"message\":" + json(message) + "}\n",
                new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Deletes the task whose name ScheduleName derives from the folder path. The folder itself
        /// does not need to exist.
        /// </summary>
        private static int RemoveSchedule(string[] args, int index)
        {
            if (index + 1 >= args.Length) throw new ArgumentException("--remove-schedule requires an input folder.");
            string taskName = ScheduleName(Path.GetFullPath(args[index + 1]));
            var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + taskName + "\" /F") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = System.Diagnostics.Process.Start(psi))
            {
                string outputText = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? outputText : error);
            }
            Console.WriteLine("Removed " + taskName);
            return 0;
        }

        private static string ScheduleName(string input)
        {
            // Trailing separators are trimmed and the path is uppercased before hashing, so
            // "C:\Scans\In\" and "c:\scans\in" produce the same task name.
            string source = Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string label = new string(Path.GetFileName(source).Where(char.IsLetterOrDigit).Take(24).ToArray());
            // A folder name with no letters or digits, such as a drive root, falls back to
            // "Daily".
            if (string.IsNullOrEmpty(label)) label = "Daily";
            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(source.ToUpperInvariant()));
            // Install and remove must derive the same name from the same folder. The name is up to
            // 24 letters or digits of the folder name plus 10 hex characters from the first 5 hash
            // bytes. For example, C:\Scans\In gives "WelsaTec OCR - In-" followed by 10 hex
            // digits.
            return "WelsaTec OCR - " + label + "-" + BitConverter.ToString(hash, 0, 5).Replace("-", "");
        }

        /// <summary>
        /// Pairs recognized pages with the temporary cache folder they came from. The caller must
        /// pass CacheFolder to Cleanup when it is done.
        /// </summary>
        private sealed class RecognizedDocument
        {
            public List<OcrPage> Pages;
            public string CacheFolder;
        }

        /// <summary>
        /// Each call gets its own uniquely named cache folder. On any exception the folder is
        /// deleted and the error is rethrown, so the caller owns the folder only after a successful
        /// return.
        /// </summary>
        private static RecognizedDocument Recognize(OcrEngineBroker engine, string input, string language,
            PreprocessOptions options, string pageSelection)
        {
            string cache = Path.Combine(Path.GetTempPath(), "WelsaTec", "OCR", "cli-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cache);
            try
            {
                var results = engine.Recognize(input, language, cache, System.Threading.CancellationToken.None, options, pageSelection);
                // A page number that is not positive falls back to the 1-based position; for
                // example, results with Page 0 and 0 become pages 1 and 2. Null word, region or
                // processing data is replaced with empty values. The text is copied into
                // OriginalText.
                var pages = results.Select((r, i) => new OcrPage
                {
                    Number = r.Page > 0 ? r.Page : i + 1,
                    InputPath = input,
                    SourcePath = r.SourcePath,
                    ImagePath = r.ImagePath,
                    PixelWidth = r.Width,
                    PixelHeight = r.Height,
                    PageWidthPoints = r.PageWidthPoints,
                    PageHeightPoints = r.PageHeightPoints,
                    Text = r.Text,
                    OriginalText = r.Text,
                    Words = r.Words ?? new List<OcrWord>(),
                    Regions = r.Regions ?? new List<OcrRegion>(),
                    Processing = r.Processing ?? new PreprocessOptions(),
                    Angle = r.Angle,
                    Status = string.IsNullOrEmpty(r.Error) ? "Recognized" : "Failed: " + r.Error
                }).ToList();
                // Pages that came back without regions get editable regions built from their own
                // content.
                foreach (var page in pages) if (page.Regions.Count == 0) page.Regions = LayoutAnalyzer.CreateEditableRegions(page);
                // Zero pages, such as from a page range outside the document, fail the whole
                // input.
                if (pages.Count == 0) throw new InvalidOperationException("OCR-E104: The page range did not produce any pages.");
                // One failed page fails the whole document. The first failed page's "Failed: ..."
                // status becomes the exception message.
                if (pages.Any(p => p.Status.StartsWith("Failed")))
                    throw new InvalidOperationException(pages.First(p => p.Status.StartsWith("Failed")).Status);
                return new RecognizedDocument { Pages = pages, CacheFolder = cache };
            }
            catch
            {
                try { Directory.Delete(cache, true); } catch { }
                throw;
            }
        }

        /// <summary>
        /// "PDF", "PDFA" and "PDF/A" and "ALTO" map to fixed export names. Any other value must
        /// match an ExportWriter format case-insensitively, and the list's own spelling is
        /// returned. Anything else throws.
        /// </summary>
        private static string NormalizeFormat(string value)
        {
            if (value.Equals("PDF", StringComparison.OrdinalIgnoreCase)) return "Searchable PDF";
            if (value.Equals("PDFA", StringComparison.OrdinalIgnoreCase) || value.Equals("PDF/A", StringComparison.OrdinalIgnoreCase)) return "PDF/A-3u (Tagged)";
            if (value.Equals("ALTO", StringComparison.OrdinalIgnoreCase)) return "ALTO XML";
            foreach (string format in ExportWriter.Formats)
                if (format.Equals(value, StringComparison.OrdinalIgnoreCase)) return format;
            throw new ArgumentException("Unsupported output format: " + value);
        }

        /// <summary>
        /// Deletion errors are swallowed, so cleanup never replaces the error or result of the
        /// operation it follows.
        /// </summary>
        private static void Cleanup(string folder)
        {
            try { if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// Uses the first occurrence of the key and returns the next token, even if that token is
        /// another flag. For example, "--language --enhance" yields "--enhance". Returns null when
        /// the key is absent or is the last argument.
        /// </summary>
        private static string Value(string[] args, string key)
        {
            int index = Array.IndexOf(args, key);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        /// <summary>
        /// A blank value returns the fallback without a range check. Otherwise the bounds are
        /// inclusive; for example, "--quality 55" throws, while an absent --quality gives 90.
        /// </summary>
        private static int Number(string value, int fallback, int minimum, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            int result;
            if (!int.TryParse(value, out result) || result < minimum || result > maximum)
                throw new ArgumentException("Numeric option must be between " + minimum + " and " + maximum + ".");
            return result;
        }

        /// <summary>
        /// A trailing separator makes the root a directory URI, so the relative URI is taken from
        /// inside it. Unescaping restores characters such as spaces. For example, root C:\In and
        /// path C:\In\A\b c.png give "A\b c.png".
        /// </summary>
        private static string Relative(string root, string path)
        {
            var baseUri = new Uri(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var fileUri = new Uri(path);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
