/*
 * Saves an OCR session as a ZIP-based Open Packaging Conventions package and loads it back. Save
 * copies each page's image file into its own part and writes all page metadata (words, regions,
 * settings, texts) as one JSON part, so the package does not depend on the original image files.
 * Load reads the JSON, checks its version, and extracts each stored image into a cache folder
 * under a fresh random name. The page list it returns points at those extracted files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Web.Script.Serialization;

namespace WelsaTec.OCR
{
    /// <summary>
    /// A portable document package for an OCR session.
    /// Deleting one original output cannot destroy the session.
    /// </summary>
    internal static class ProjectStore
    {
        /// <summary>
        /// Content type of the JSON part. Load finds the part by its fixed name and never checks
        /// this type.
        /// </summary>
        const string JsonType = "application/vnd.welsatec.ocr-project+json";

        internal static void Save(string path, IList<OcrPage> pages)
        {
            // The package is built inside the stream handed to this callback; FileMode.Create
            // starts it empty.
            AtomicFile.Write(path, delegate(Stream stream)
            {
                using (Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
                {
                    OcrProjectData data = new OcrProjectData();
                    // Load accepts versions 1 and 2, so whatever is written here must stay within
                    // those two.
                    data.Version = 2;
                    data.SavedUtc = DateTime.UtcNow;
                    data.Pages = new List<OcrProjectPage>();
                    for (int i = 0; i < pages.Count; i++)
                    {
                        OcrPage page = pages[i];
                        string imagePart = null;
                        // A page with no path, or whose file no longer exists, is still saved with
                        // a null ImagePart; Load then gives it a null ImagePath.
                        if (!string.IsNullOrEmpty(page.ImagePath) && File.Exists(page.ImagePath))
                        {
                            // The extension is lowercased before the check, so ".JPG" is kept as
                            // ".jpg". Any other type gets the ".png" name and type, but its bytes
                            // are copied unchanged.
                            string extension = Path.GetExtension(page.ImagePath).ToLowerInvariant();
                            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp")
                                extension = ".png";
                            // Part names come from the list position, not page.Number, so they
                            // stay unique even if numbers repeat. For example, the third page's
                            // "scan.TIF" becomes "/images/page-3.png".
                            imagePart = "/images/page-" + (i + 1) + extension;
                            PackagePart imagePackagePart = package.CreatePart(new Uri(imagePart, UriKind.Relative), ContentType(extension), CompressionOption.Maximum);
                            using (FileStream source = File.OpenRead(page.ImagePath))
                            using (Stream target = imagePackagePart.GetStream(FileMode.Create, FileAccess.Write))
                                source.CopyTo(target);
                        }
                        // Words, Regions and Processing are handed over as the live objects and
                        // serialized into the JSON below.
                        data.Pages.Add(new OcrProjectPage
                        {
                            Number = page.Number,
                            InputPath = page.InputPath,
                            SourcePath = page.SourcePath,
                            ImagePart = imagePart,
                            PixelWidth = page.PixelWidth,
                            PixelHeight = page.PixelHeight,
                            PageWidthPoints = page.PageWidthPoints,
                            PageHeightPoints = page.PageHeightPoints,
                            Angle = page.Angle,
                            Words = page.Words,
                            Regions = page.Regions,
                            Processing = page.Processing,
                            OriginalText = page.OriginalText,
                            Text = page.Text,
                            Status = page.Status
                        });
                    }
                    // The root relationship only labels the JSON part; Load opens it by this same
                    // fixed name.
                    Uri jsonUri = new Uri("/project.json", UriKind.Relative);
                    PackagePart jsonPart = package.CreatePart(jsonUri, JsonType, CompressionOption.Maximum);
                    package.CreateRelationship(jsonUri, TargetMode.Internal, "urn:welsatec:ocr-project");
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // The same length limit is set in Load, so any JSON saved here can be read
                    // back.
                    serializer.MaxJsonLength = 134217728;
                    // UTF-8 without a byte order mark. Load's Encoding.UTF8 reader accepts the
                    // file either way.
                    byte[] json = new UTF8Encoding(false).GetBytes(serializer.Serialize(data));
                    using (Stream target = jsonPart.GetStream(FileMode.Create, FileAccess.Write)) target.Write(json, 0, json.Length);
                }
            });
        }

        internal static List<OcrPage> Load(string path, string cacheFolder)
        {
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                Uri jsonUri = new Uri("/project.json", UriKind.Relative);
                // A file that opens as a package but lacks the JSON part is rejected here, before
                // anything is extracted.
                if (!package.PartExists(jsonUri)) throw new InvalidDataException("This is not a WelsaTec OCR project.");
                string json;
                using (StreamReader reader = new StreamReader(package.GetPart(jsonUri).GetStream(), Encoding.UTF8))
                    json = reader.ReadToEnd();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 134217728;
                OcrProjectData data = serializer.Deserialize<OcrProjectData>(json);
                // Null data, an unknown version or a null page list are all rejected before any
                // file is written to the cache.
                if (data == null || (data.Version != 1 && data.Version != 2) || data.Pages == null) throw new InvalidDataException("Unsupported OCR project version.");
                // Creating an existing folder does nothing, so repeated loads reuse the same cache
                // folder.
                Directory.CreateDirectory(cacheFolder);
                List<OcrPage> pages = new List<OcrPage>();
                foreach (OcrProjectPage source in data.Pages)
                {
                    string imagePath = null;
                    if (!string.IsNullOrEmpty(source.ImagePart))
                    {
                        Uri imageUri = new Uri(source.ImagePart, UriKind.Relative);
                        // If the named image part is missing, the page still loads, just without
                        // an image.
                        if (package.PartExists(imageUri))
                        {
                            string extension = Path.GetExtension(source.ImagePart);
                            // A new GUID per image, written as 32 hex digits, keeps files from
                            // earlier loads from being overwritten. The extension is taken from
                            // the part name.
                            imagePath = Path.Combine(cacheFolder, "project-" + Guid.NewGuid().ToString("N") + extension);
                            using (Stream sourceStream = package.GetPart(imageUri).GetStream()) using (Stream target = File.Create(imagePath)) sourceStream.CopyTo(target);
                        }
                    }
                    // Null lists, settings and strings become empty defaults, so callers can use
                    // these members without null checks.
                    pages.Add(new OcrPage
                    {
                        Number = source.Number,
                        InputPath = source.InputPath,
                        SourcePath = source.SourcePath,
                        ImagePath = imagePath,
                        PixelWidth = source.PixelWidth,
                        PixelHeight = source.PixelHeight,
                        PageWidthPoints = source.PageWidthPoints,
                        PageHeightPoints = source.PageHeightPoints,
                        Angle = source.Angle,
                        Words = source.Words ?? new List<OcrWord>(),
                        Regions = source.Regions ?? new List<OcrRegion>(),
                        Processing = source.Processing ?? new PreprocessOptions(),
                        OriginalText = source.OriginalText ?? "",
                        Text = source.Text ?? "",
                        Status = source.Status ?? ""
                    });
                }
                return pages;
            }
        }

        /// <summary>
        /// Expects the lowercased, dotted extension chosen in Save; anything unmatched is labelled
        /// PNG.
        /// </summary>
        static string ContentType(string extension)
        {
            if (extension == ".jpg" || extension == ".jpeg") return "image/jpeg";
            if (extension == ".bmp") return "image/bmp";
            return "image/png";
        }
    }
}
