using System;
using System.IO;
using System.IO.Compression;
using DalmeZa;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// A file attached to a bug report, as the ticket API takes it.
    /// </summary>
    public sealed class AttachedTicketFile
    {
        public string FileName { get; }
        public string ContentBase64 { get; }

        public AttachedTicketFile(string fileName, string contentBase64)
        {
            FileName = fileName;
            ContentBase64 = contentBase64;
        }
    }

    /// <summary>
    /// Turns the screenshot the user picked and the current session log into ticket attachments.
    /// Each returns the file, or null with the reason.
    /// </summary>
    public static class TicketAttachment
    {
        const long MaxScreenshotBytes = 5L * 1024 * 1024;

        public static (AttachedTicketFile File, string Error) TryLoadScreenshot(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) return (null, "Screenshot file not found.");
            var ext = info.Extension.ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                return (null, "Only PNG and JPG screenshots can be attached.");
            if (info.Length > MaxScreenshotBytes)
                return (null, "'" + info.Name + "' is over the 5MB limit for a screenshot.");
            try
            {
                return (new AttachedTicketFile(info.Name, Convert.ToBase64String(File.ReadAllBytes(info.FullName))), null);
            }
            catch (Exception ex)
            {
                return (null, "Couldn't read '" + info.Name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Zips this session's log as &lt;log name&gt;.zip. No session log gives neither file nor
        /// reason.
        /// </summary>
        public static (AttachedTicketFile File, string Error) TryZipCurrentSessionLog()
        {
            var logPath = DortaRex.Instance.CurrentSessionLogPath;
            if (string.IsNullOrEmpty(logPath)) return (null, null);
            if (!File.Exists(logPath)) return (null, "the session log file was not found");
            try
            {
                using (var zipped = new MemoryStream())
                {
                    using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
                    // The logger keeps the file open for writing, so it is read with shared access.
                    using (var log = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entry = zip.CreateEntry(Path.GetFileName(logPath)).Open())
                        log.CopyTo(entry);
                    return (new AttachedTicketFile(Path.GetFileNameWithoutExtension(logPath) + ".zip",
                        Convert.ToBase64String(zipped.ToArray())), null);
                }
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
        }
    }
}
