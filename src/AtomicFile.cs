using System;
using System.IO;

namespace WelsaTec.OCR {
/// <summary>
/// Write-then-rename file creation.
///
/// The bytes go to a temp file in the destination's own directory and are only moved
/// over the destination once they are complete and flushed. The temp file is removed
/// if the writer throws, so a failed write never replaces the existing file and
/// never leaves a partial file behind.
/// </summary>
internal static class AtomicFile {
    public static void Write(string destination, Action<Stream> writer) {
        string full = Path.GetFullPath(destination);
        string dir = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(dir)) throw new ArgumentException("Output directory is missing.");
        Directory.CreateDirectory(dir);
        // The temp file sits in the destination's directory so the final move or replace stays on
        // one volume. The GUID keeps concurrent writers from choosing the same name.
        string temp = Path.Combine(dir, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // CreateNew throws rather than reuse an existing file.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.WriteThrough)) {
                writer(stream);
                // This flushes OS buffers to disk before the swap, so the destination never points
                // at unwritten data.
                stream.Flush(true);
            }
            if (File.Exists(full)) {
                // No backup is kept. Metadata errors are ignored.
                File.Replace(temp, full, null, true);
            } else {
                File.Move(temp, full);
            }
        } finally {
            // After a successful swap the temp name no longer exists, so this only cleans up after
            // failures.
            if (File.Exists(temp)) {
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
}
