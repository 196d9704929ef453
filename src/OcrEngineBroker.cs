/*
 * Runs recognition through a PowerShell script in the assets folder and turns its JSON output into
 * result objects, one per page. Recognize chooses a path by file type: multi-frame TIFF and GIF
 * files are split into PNG frames, PDFs with preprocessing are rendered by a first script pass and
 * then recognized again from their prepared page images, other PDFs go straight to the script, and
 * single images are prepared and recognized once. Each recognition goes through RecognizeSingle,
 * which runs the script via RecognizeRaw and Run and then runs it again on a probe image to
 * calibrate word confidence. Cancellation surfaces as OcrCancelledException carrying the pages
 * finished so far, and Stamp records a copy of the preprocessing options on every result returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelsaTec.OCR
{
    sealed class OcrEngineBroker
    {
        /// <summary>
        /// Resolved next to the application's base directory; Run throws FileNotFoundException
        /// before starting PowerShell when the script is absent.
        /// </summary>
        readonly string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "ocr-engine.ps1");
        /// <summary>
        /// MaxJsonLength is 134217728 characters, which is 128 MiB, so large multi-page results
        /// with word boxes still deserialize.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 134217728, RecursionLimit = 256 };
        /// <summary>
        /// Returns an empty list for blank output, and wraps a single JSON object in a list because
        /// the output may hold one language as an object rather than an array. This call cannot be
        /// cancelled.
        /// </summary>
        public IList<OcrLanguage> ListLanguages()
        {
            string output = Run("-ListLanguages", CancellationToken.None);
            if (string.IsNullOrWhiteSpace(output)) return new List<OcrLanguage>();
            string trimmed = output.Trim();
            if (trimmed.StartsWith("["))
                return json.Deserialize<List<OcrLanguage>>(trimmed);
            return new List<OcrLanguage> { json.Deserialize<OcrLanguage>(trimmed) };
        }
        /// <summary>
        /// Defaults to no preprocessing options.
        /// </summary>
        public IList<OcrResultData> Recognize(string inputPath, string language, string cacheFolder, System.Threading.CancellationToken token) { return Recognize(inputPath, language, cacheFolder, token, null); }
        /// <summary>
        /// Defaults to the page selection "all".
        /// </summary>
        public IList<OcrResultData> Recognize(string inputPath, string language, string cacheFolder, System.Threading.CancellationToken token, PreprocessOptions options) { return Recognize(inputPath, language, cacheFolder, token, options, "all"); }
        /// <summary>
        /// pageSelection goes to PageSelection.Select for multi-frame images and to the script as
        /// -Pages for PDFs.
        /// </summary>
        public IList<OcrResultData> Recognize(string inputPath, string language, string cacheFolder, System.Threading.CancellationToken token, PreprocessOptions options, string pageSelection)
        {
            string extension = Path.GetExtension(inputPath).ToLowerInvariant();
            if (extension == ".tif" || extension == ".tiff" || extension == ".gif")
            {
                using (Image image = Image.FromFile(inputPath))
                {
                    // GIF frames are counted along the time dimension; a TIFF uses the page
                    // dimension when the image lists it and the time dimension otherwise.
                    var dimension = extension == ".gif" ? FrameDimension.Time : image.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? FrameDimension.Page : FrameDimension.Time;
                    int frames = image.GetFrameCount(dimension);
                    // A single-frame TIFF or GIF leaves this block, disposes the image and is
                    // handled further down as an ordinary image.
                    if (frames > 1)
                    {
                        // Selected page numbers are 1-based, so frame f is kept when f + 1 is in
                        // the set; with 5 frames and pages 2 and 4 selected, the frames at indexes
                        // 1 and 3 are recognized.
                        var selected = new HashSet<int>(PageSelection.Select(pageSelection, frames));
                        var results = new List<OcrResultData>();
                        Directory.CreateDirectory(cacheFolder);
                        for (int f = 0; f < frames; f++)
                        {
                            if (!selected.Contains(f + 1)) continue;
                            try
                            {
                                token.ThrowIfCancellationRequested();
                                image.SelectActiveFrame(dimension, f);
                                // A fresh GUID in each frame file name keeps runs that share a
                                // cache folder from overwriting each other's frames.
                                string frame = Path.Combine(cacheFolder, "frame-" + Guid.NewGuid().ToString("N") + "-" + (f + 1) + ".png");
                                // The copy takes the frame's DPI, which TargetDpi resampling reads; a DPI
                                // that SetResolution refuses is left out, as Clone24 does.
                                using (Bitmap copy = new Bitmap(image)) { try { copy.SetResolution(image.HorizontalResolution, image.VerticalResolution); } catch { } copy.Save(frame, ImageFormat.Png); }
                                string enhanced = Prepare(frame, cacheFolder, options, token);
                                // The script sees each frame as a one-page PNG, so the page number
                                // and source path are overwritten with the frame's position and
                                // the original file.
                                foreach (OcrResultData r in RecognizeSingle(enhanced, language, cacheFolder, token)) { r.Page = f + 1; r.SourcePath = inputPath; results.Add(r); }
                            }
                            catch (OcrCancelledException x) { foreach (OcrResultData p in x.PartialResults) { p.Page = f + 1; p.SourcePath = inputPath; results.Add(p); } throw new OcrCancelledException(Stamp(results, options)); }
                            catch (OperationCanceledException) { throw new OcrCancelledException(Stamp(results, options)); }
                        }
                        return Stamp(results, options);
                    }
                }
            }
            // With preprocessing on, a PDF takes two passes. The first lets the script render each
            // selected page to an image, and only that image path, the page number and the page
            // size in points are used from it.
            if (extension == ".pdf" && Enabled(options))
            {
                var probeResults = RecognizeSingle(inputPath, language, cacheFolder, token, pageSelection);
                var enhanced = new List<OcrResultData>();
                foreach (OcrResultData probeResult in probeResults)
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        string prepared = Prepare(probeResult.ImagePath, cacheFolder, options, token);
                        IList<OcrResultData> rendered = RecognizeSingle(prepared, language, cacheFolder, token);
                        // The second pass sees a PNG, so the page number, source path and PDF page
                        // size in points are copied over from the first pass.
                        foreach (OcrResultData r in rendered) { r.Page = probeResult.Page; r.SourcePath = inputPath; r.PageWidthPoints = probeResult.PageWidthPoints; r.PageHeightPoints = probeResult.PageHeightPoints; enhanced.Add(r); }
                    }
                    catch (OcrCancelledException x) { foreach (OcrResultData p in x.PartialResults) { p.Page = probeResult.Page; p.SourcePath = inputPath; p.PageWidthPoints = probeResult.PageWidthPoints; p.PageHeightPoints = probeResult.PageHeightPoints; enhanced.Add(p); } throw new OcrCancelledException(Stamp(enhanced, options)); }
                    catch (OperationCanceledException) { throw new OcrCancelledException(Stamp(enhanced, options)); }
                }
                return Stamp(enhanced, options);
            }
            // Without preprocessing the script reads the PDF itself, and the page numbers and
            // sizes it reports are kept.
            if (extension == ".pdf") return Stamp(RecognizeSingle(inputPath, language, cacheFolder, token, pageSelection), options);
            PageSelection.Select(pageSelection, 1);
            // The script names the prepared copy as the source, so the input is put back.
            IList<OcrResultData> single = RecognizeSingle(Prepare(inputPath, cacheFolder, options, token), language, cacheFolder, token);
            foreach (OcrResultData r in single) r.SourcePath = inputPath;
            return Stamp(single, options);
        }
        /// <summary>
        /// Each result gets its own copy of the options, so later changes to the caller's object do
        /// not alter what a page records. Null options are recorded as defaults, and a null list
        /// becomes an empty one.
        /// </summary>
        private static IList<OcrResultData> Stamp(IList<OcrResultData> results, PreprocessOptions options)
        {
            foreach (var r in results ?? new List<OcrResultData>()) r.Processing = options == null ? new PreprocessOptions() : new PreprocessOptions { AutoEnhance = options.AutoEnhance, Deskew = options.Deskew, CropWhite = options.CropWhite, Grayscale = options.Grayscale, BlackWhite = options.BlackWhite, Denoise = options.Denoise, Perspective = options.Perspective, TargetDpi = options.TargetDpi, JpegQuality = options.JpegQuality };
            return results ?? new List<OcrResultData>();
        }
        /// <summary>
        /// TargetDpi above zero counts as preprocessing but JpegQuality never does, so options with
        /// only JpegQuality set send files to the script unchanged.
        /// </summary>
        private static bool Enabled(PreprocessOptions o) { return o != null && (o.AutoEnhance || o.Deskew || o.CropWhite || o.Grayscale || o.BlackWhite || o.Denoise || o.Perspective || o.TargetDpi > 0); }
        /// <summary>
        /// When nothing is enabled the input path is returned as is; otherwise the enhanced bitmap
        /// is written to a new, uniquely named PNG in the cache folder, and that path is returned.
        /// </summary>
        private static string Prepare(string path, string cacheFolder, PreprocessOptions options, CancellationToken token)
        { if (!Enabled(options)) return path; Directory.CreateDirectory(cacheFolder); string file = Path.Combine(cacheFolder, "enhanced-" + Guid.NewGuid().ToString("N") + ".png"); using (Bitmap source = new Bitmap(path)) using (Bitmap enhanced = OcrPreprocessor.Apply(source, options, token)) enhanced.Save(file, ImageFormat.Png); return file; }
        private IList<OcrResultData> RecognizeSingle(string inputPath, string language, string cacheFolder, System.Threading.CancellationToken token)
        { return RecognizeSingle(inputPath, language, cacheFolder, token, "all"); }
        /// <summary>
        /// For each page with words, builds a probe image from the page image the script reported,
        /// recognizes it again and lets ConfidenceCalibrator compare the two word lists.
        /// </summary>
        private IList<OcrResultData> RecognizeSingle(string inputPath, string language, string cacheFolder, System.Threading.CancellationToken token, string pageSelection)
        {
            IList<OcrResultData> raw = RecognizeRaw(inputPath, language, cacheFolder, token, pageSelection);
            foreach (OcrResultData result in raw)
            {
                if (result == null || result.Words == null) continue;
                try
                {
                    // Cancellation rethrows all raw pages through OcrCancelledException, including
                    // pages not yet calibrated; any other calibration error only gives that page
                    // fallback confidences, and the page is kept.
                    token.ThrowIfCancellationRequested();
                    // A missing page image, or a probe that yields no result, gives fallback
                    // confidences instead.
                    if (string.IsNullOrWhiteSpace(result.ImagePath) || !File.Exists(result.ImagePath)) { ConfidenceCalibrator.AssignFallback(result.Words); continue; }
                    string probe = ConfidenceCalibrator.CreateProbe(result.ImagePath, cacheFolder, token);
                    IList<OcrResultData> probed = RecognizeRaw(probe, language, cacheFolder, token, "all");
                    var first = probed.FirstOrDefault();
                    if (first == null) ConfidenceCalibrator.AssignFallback(result.Words);
                    else ConfidenceCalibrator.Assign(result.Words, first.Words);
                }
                catch (OperationCanceledException) { throw new OcrCancelledException(raw); }
                catch { ConfidenceCalibrator.AssignFallback(result.Words); }
            }
            return raw;
        }
        private IList<OcrResultData> RecognizeRaw(string inputPath, string language, string cacheFolder, System.Threading.CancellationToken token, string pageSelection)
        {
            // Each call writes to its own GUID-named JSON file, which the finally block deletes
            // whether the run succeeds, fails or is cancelled.
            string output = Path.Combine(cacheFolder, Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(cacheFolder);
            try
            {
                // Every value is quoted by Q, so paths with spaces stay single arguments; a null
                // selection becomes "all".
                Run("-InputPath " + Q(inputPath) + " -OutputJson " + Q(output) + " -CacheFolder " + Q(cacheFolder) + " -Language " + Q(language) + " -Pages " + Q(pageSelection ?? "all"), token);
                return ReadResults(output);
            }
            // A JSON file cut short by the kill does not parse, and then no page is kept.
            catch (OperationCanceledException) { IList<OcrResultData> partial = null; try { partial = ReadResults(output); } catch { } throw new OcrCancelledException(partial); }
            finally { try { File.Delete(output); } catch { } }
        }
        /// <summary>
        /// A missing or blank file yields an empty list. Output starting with [ is read as an array
        /// and anything else as one object, and a null result from either becomes an empty list.
        /// </summary>
        private IList<OcrResultData> ReadResults(string output)
        {
            if (!File.Exists(output)) return new List<OcrResultData>();
            string content = File.ReadAllText(output, System.Text.Encoding.UTF8).Trim();
            if (string.IsNullOrWhiteSpace(content)) return new List<OcrResultData>();
            if (content.StartsWith("[")) return json.Deserialize<List<OcrResultData>>(content) ?? new List<OcrResultData>();
            OcrResultData result = json.Deserialize<OcrResultData>(content);
            return result == null ? (IList<OcrResultData>)new List<OcrResultData>() : new List<OcrResultData> { result };
        }
        /// <summary>
        /// Starts PowerShell without a profile or window, bypassing the execution policy for this
        /// script, and waits in 100 ms steps so a cancellation is noticed within about that time.
        /// </summary>
        private string Run(string arguments, CancellationToken token)
        {
            if (!File.Exists(script)) throw new FileNotFoundException("OCR engine script is missing.", script);
            var startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Q(script) + " " + arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            using (Process process = Process.Start(startInfo))
            {
                // Output streams are read while the child runs, so output larger than the pipe
                // buffer cannot block it.
                var stdoutRead = process.StandardOutput.ReadToEndAsync();
                var stderrRead = process.StandardError.ReadToEndAsync();
                while (!process.WaitForExit(100))
                {
                    if (token.IsCancellationRequested)
                    {
                        // Kill errors are ignored, for example when the process has just exited;
                        // the throw that follows reports the kill to callers as an
                        // OperationCanceledException.
                        try { process.Kill(); } catch { }
                        token.ThrowIfCancellationRequested();
                    }
                }
                // After the process exits, these waits return once each read reaches the end of
                // its stream.
                string stdout = stdoutRead.Result;
                string stderr = stderrRead.Result;
                // A non-zero exit code turns stderr into a coded error; stdout is returned only
                // for a successful run.
                if (process.ExitCode != 0) throw FriendlyFailure(stderr);
                return stdout;
            }
        }

        /// <summary>
        /// Maps the script's error text to a coded exception by searching for lower-case keywords;
        /// null detail counts as empty text and falls through to OCR-E100. For example, stderr
        /// saying a file cannot load gives OCR-E101, while stderr mentioning a language gives
        /// OCR-E103.
        /// </summary>
        static Exception FriendlyFailure(string detail)
        {
            string text = (detail ?? "").ToLowerInvariant();
            // Checks run in order, so an error text naming both a language and a PDF is reported
            // as a language problem. The script's page range messages already carry their
            // OCR-E104 code and are passed on as they stand.
            if (text.Contains("ocr-e104")) return new ArgumentException(detail.Trim());
            if (text.Contains("not installed") || text.Contains("language")) return new InvalidOperationException("OCR-E103: The requested OCR language is not installed. Install its Windows OCR language pack and retry.");
            if (text.Contains("password") || text.Contains("encrypted")) return new InvalidDataException("OCR-E102: This PDF is password-protected. Remove the password and try again.");
            if (text.Contains("pdf") || text.Contains("aggregateexception") || text.Contains("cannot load") || text.Contains("invalid")) return new InvalidDataException("OCR-E101: The document could not be opened. It may be damaged or use an unsupported PDF feature.");
            return new InvalidOperationException("OCR-E100: Recognition failed. Retry the file or choose another installed OCR language.");
        }
        /// <summary>
        /// Wraps a value in double quotes and doubles any embedded quote, so a"b becomes "a""b";
        /// null becomes an empty quoted string.
        /// </summary>
        static string Q(string value) { return '"' + (value ?? "").Replace("\"", "\"\"") + '"'; }
    }
    public sealed class OcrWord { public string Text { get; set; } public double X { get; set; } public double Y { get; set; } public double Width { get; set; } public double Height { get; set; } public int Line { get; set; } public double Confidence { get; set; } public string ConfidenceReason { get; set; } }
    public sealed class OcrRegion { public int ReadingOrder { get; set; } public string Type { get; set; } public double X { get; set; } public double Y { get; set; } public double Width { get; set; } public double Height { get; set; } public bool UserEdited { get; set; } }
    /// <summary>
    /// One page of recognition output as deserialized from the script's JSON; Processing is set
    /// afterwards by Stamp.
    /// </summary>
    public sealed class OcrResultData { public int Page { get; set; } public string SourcePath { get; set; } public string ImagePath { get; set; } public int Width { get; set; } public int Height { get; set; } public double PageWidthPoints { get; set; } public double PageHeightPoints { get; set; } public string Text { get; set; } public double? Angle { get; set; } public List<OcrWord> Words { get; set; } public List<OcrRegion> Regions { get; set; } public PreprocessOptions Processing { get; set; } public string Error { get; set; } }
    /// <summary>
    /// PartialResults is never null, because a null list becomes an empty one.
    /// </summary>
    sealed class OcrCancelledException : OperationCanceledException { public IList<OcrResultData> PartialResults { get; private set; } public OcrCancelledException(IList<OcrResultData> partial) : base("OCR was cancelled after preserving completed pages.") { PartialResults = partial ?? new List<OcrResultData>(); } }
}
