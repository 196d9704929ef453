/*
 * Keeps user preferences as a flat key=value text file in the user's local application data
 * folder. Load starts from the field initialisers and overlays each recognised line from the file,
 * so a missing or unreadable file gives the defaults. Save writes every field back in the same
 * form through AtomicFile, which writes a temp file and then renames it over the target. Whatever
 * Save writes, Load can read back.
 */
using System;

namespace WelsaTec.OCR {
internal sealed class AppSettings {
    public string Language = "";
    public string OcrLanguage = "";
    public string LastFolder = "";
    public string PageRange = "all";
    public bool ShowWordBoxes = true;
    public bool AutoEnhance = true;
    public bool Deskew = true;
    public bool CropWhite;
    public bool Grayscale;
    public bool BlackWhite;
    public bool Denoise;
    public bool Perspective;
    /// <summary>
    /// Load takes any integer for TargetDpi and JpegQuality with no range check, so a value edited
    /// in the file is used as written.
    /// </summary>
    public int TargetDpi = 300;
    public int JpegQuality = 90;
    /// <summary>
    /// The path is built again on each access, so Load and Save always agree on where the file
    /// lives.
    /// </summary>
    static string FilePath {
        get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaTec", "OCR", "settings.ini"); }
    }
    public static AppSettings Load() {
        var settings = new AppSettings();
        // A missing file gives the defaults, and the file is not created until Save runs.
        if (!System.IO.File.Exists(FilePath)) return settings;
        try {
            // Splitting at the first '=' lets values contain '=' themselves. Lines with no '=' or
            // an empty key are skipped. Unknown keys are ignored, and a repeated key keeps its
            // last value. A value that does not parse is skipped.
            bool flag; int number;
            foreach (var line in System.IO.File.ReadAllLines(FilePath)) {
                int idx = line.IndexOf('=');
                if (idx < 1) continue;
                string key = line.Substring(0, idx), value = line.Substring(idx + 1);
                if (key == "Language") settings.Language = value;
                else if (key == "OcrLanguage") settings.OcrLanguage = value;
                else if (key == "LastFolder") settings.LastFolder = value;
                else if (key == "PageRange") settings.PageRange = value;
                else if (key == "ShowWordBoxes" && bool.TryParse(value, out flag)) settings.ShowWordBoxes = flag;
                else if (key == "AutoEnhance" && bool.TryParse(value, out flag)) settings.AutoEnhance = flag;
                else if (key == "Deskew" && bool.TryParse(value, out flag)) settings.Deskew = flag;
                else if (key == "CropWhite" && bool.TryParse(value, out flag)) settings.CropWhite = flag;
                else if (key == "Grayscale" && bool.TryParse(value, out flag)) settings.Grayscale = flag;
                else if (key == "BlackWhite" && bool.TryParse(value, out flag)) settings.BlackWhite = flag;
                else if (key == "Denoise" && bool.TryParse(value, out flag)) settings.Denoise = flag;
                else if (key == "Perspective" && bool.TryParse(value, out flag)) settings.Perspective = flag;
                else if (key == "TargetDpi" && int.TryParse(value, out number)) settings.TargetDpi = number;
                else if (key == "JpegQuality" && int.TryParse(value, out number)) settings.JpegQuality = number;
            }
        } catch { }
        // A read failure is swallowed, so fields parsed before it keep their file values and the
        // rest keep their defaults.
        return settings;
    }
    public void Save() {
        string dir = System.IO.Path.GetDirectoryName(FilePath);
        // CreateDirectory does nothing if the folder already exists.
        System.IO.Directory.CreateDirectory(dir);
        // Bools are written through ToString as "True" or "False", which bool.TryParse in Load
        // accepts.
        string payload =
            "Language=" + Language + "\n" +
            "OcrLanguage=" + OcrLanguage + "\n" +
            "LastFolder=" + LastFolder + "\n" +
            "PageRange=" + PageRange + "\n" +
            "ShowWordBoxes=" + ShowWordBoxes + "\n" +
            "AutoEnhance=" + AutoEnhance + "\n" +
            "Deskew=" + Deskew + "\n" +
            "CropWhite=" + CropWhite + "\n" +
            "Grayscale=" + Grayscale + "\n" +
            "BlackWhite=" + BlackWhite + "\n" +
            "Denoise=" + Denoise + "\n" +
            "Perspective=" + Perspective + "\n" +
            "TargetDpi=" + TargetDpi + "\n" +
            "JpegQuality=" + JpegQuality + "\n";
        AtomicFile.Write(FilePath, stream => {
            // UTF8Encoding(false) writes no byte-order mark before the first key.
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(payload);
            stream.Write(bytes, 0, bytes.Length);
        });
    }
}
}
