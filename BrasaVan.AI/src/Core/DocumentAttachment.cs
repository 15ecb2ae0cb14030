/*
 * Loads a file chosen by the user and returns either a chat content block or an error message.
 * TryLoad checks that the file exists and picks a loader from the lowercased extension. PDFs and
 * PNG or JPEG images are read whole and sent as base64 blocks; DOCX and TXT files are reduced to
 * text and checked by TextResult. Every block carries an ephemeral cache_control marker. Any
 * exception a loader throws is turned into a failure result, so callers only have to check
 * Success.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// A user document turned into a chat content block.
    /// </summary>
    public sealed class AttachedDocument
    {
        /// <summary>
        /// ContentBlock holds an anonymous object whose property names are the wire field names, so
        /// renaming them changes the serialized block.
        /// </summary>
        public string FileName { get; }
        public object ContentBlock { get; }

        public AttachedDocument(string fileName, object contentBlock)
        {
            FileName = fileName;
            ContentBlock = contentBlock;
        }
    }

    /// <summary>
    /// The private constructor leaves Ok and Fail as the only ways to build a result; Success looks
    /// only at whether Document is set.
    /// </summary>
    public sealed class DocumentAttachmentResult
    {
        public AttachedDocument Document { get; }
        public string Error { get; }
        public bool Success => Document != null;

        private DocumentAttachmentResult(AttachedDocument document, string error)
        {
            Document = document;
            Error = error;
        }

        public static DocumentAttachmentResult Ok(AttachedDocument document)
            => new DocumentAttachmentResult(document, null);

        public static DocumentAttachmentResult Fail(string error)
            => new DocumentAttachmentResult(null, error);
    }

    /// <summary>
    /// Turns a file the user picked into a Claude content block.
    ///
    /// PDFs and PNG/JPG images go out as native base64 blocks; DOCX and TXT
    /// are attached as extracted text.
    ///
    /// Size limits are enforced here, client-side, so a user sees a clear
    /// message instead of an error from the API.
    /// </summary>
    public static class DocumentAttachment
    {
        /// <summary>
        /// The byte limits are 20 MiB for PDFs and 5 MiB for images. The text limit counts
        /// characters after extraction, not file bytes.
        /// </summary>
        const long MaxPdfBytes = 20L * 1024 * 1024;
        const long MaxImageBytes = 5L * 1024 * 1024;
        const int MaxExtractedChars = 300000;

        public static DocumentAttachmentResult TryLoad(string filePath)
        {
            var info = new FileInfo(filePath);
            // A missing file fails before any reading and outside the try block.
            if (!info.Exists)
                return DocumentAttachmentResult.Fail("File not found.");

            // Lowercasing lets ".PDF" or ".JPG" match; a file with no extension gets "" and lands
            // in the default message.
            string ext = info.Extension.ToLowerInvariant();
            try
            {
                switch (ext)
                {
                    case ".pdf": return LoadPdf(info);
                    case ".docx": return LoadDocx(info);
                    case ".txt": return LoadText(info);
                    case ".png": return LoadImage(info, "image/png");
                    case ".jpg":
                    case ".jpeg": return LoadImage(info, "image/jpeg");
                    case ".doc":
                        return DocumentAttachmentResult.Fail(
                            "Legacy .doc files aren't supported. Please save this document as .docx or PDF and try again.");
                    default:
                        return DocumentAttachmentResult.Fail(
                            "Unsupported file type '" + ext + "'. Zaki accepts PDF, DOCX, TXT, PNG, and JPG.");
                }
            }
            catch (Exception ex)
            {
                return DocumentAttachmentResult.Fail("Couldn't read '" + info.Name + "': " + ex.Message);
            }
        }

        static DocumentAttachmentResult LoadPdf(FileInfo info)
        {
            // The size check uses FileInfo.Length before reading, so an oversized file is never
            // loaded into memory.
            if (info.Length > MaxPdfBytes)
                return DocumentAttachmentResult.Fail(
                    "'" + info.Name + "' is " + FormatSize(info.Length)
                    + ", over the " + FormatSize(MaxPdfBytes)
                    + " limit for a single document. Please upload a smaller excerpt "
                    + "(Zaki will also tell you if the page limit is hit).");

            // The whole file is held in memory, and its base64 form is about a third larger again.
            byte[] bytes = File.ReadAllBytes(info.FullName);
            string data = Convert.ToBase64String(bytes);
            var block = new
            {
                type = "document",
                source = new { type = "base64", media_type = "application/pdf", data = data },
                cache_control = new { type = "ephemeral" }
            };
            return DocumentAttachmentResult.Ok(new AttachedDocument(info.Name, block));
        }

        static DocumentAttachmentResult LoadImage(FileInfo info, string mediaType)
        {
            // Same pre-read size check as for PDFs, with the image limit.
            if (info.Length > MaxImageBytes)
                return DocumentAttachmentResult.Fail(
                    "'" + info.Name + "' is " + FormatSize(info.Length)
                    + ", over the " + FormatSize(MaxImageBytes) + " limit for an image. Please upload a smaller file.");

            byte[] bytes = File.ReadAllBytes(info.FullName);
            string data = Convert.ToBase64String(bytes);
            var block = new
            {
                type = "image",
                source = new { type = "base64", media_type = mediaType, data = data },
                cache_control = new { type = "ephemeral" }
            };
            return DocumentAttachmentResult.Ok(new AttachedDocument(info.Name, block));
        }

        static DocumentAttachmentResult LoadText(FileInfo info)
        {
            // The file is read completely before TextResult applies the character limit.
            string text = File.ReadAllText(info.FullName, Encoding.UTF8);
            return TextResult(info.Name, text);
        }

        static DocumentAttachmentResult LoadDocx(FileInfo info)
        {
            // Opens the package read-only and disposes it once the text has been pulled out.
            using (WordprocessingDocument doc = WordprocessingDocument.Open(info.FullName, false))
            {
                Body body = doc.MainDocumentPart?.Document?.Body;
                // Takes only paragraphs that are direct children of the body and joins them with
                // newlines; a document with no body becomes "" and then fails as empty.
                string text = body == null
                    ? ""
                    : string.Join("\n", body.Elements<Paragraph>().Select(p => p.InnerText));
                return TextResult(info.Name, text);
            }
        }

        static DocumentAttachmentResult TextResult(string fileName, string text)
        {
            // Empty or whitespace-only text is rejected before the length check.
            if (string.IsNullOrWhiteSpace(text))
                return DocumentAttachmentResult.Fail("'" + fileName + "' doesn't contain any readable text.");
            // Length is counted in UTF-16 characters, so 300,001 characters fail even if the file
            // is small on disk.
            if (text.Length > MaxExtractedChars)
                return DocumentAttachmentResult.Fail(string.Format(
                    "'{0}' has {1:N0} characters of text, over the {2:N0}-character limit. "
                    + "Please upload a smaller excerpt.",
                    fileName, text.Length, MaxExtractedChars));

            var block = new
            {
                type = "text",
                text = text,
                cache_control = new { type = "ephemeral" }
            };
            return DocumentAttachmentResult.Ok(new AttachedDocument(fileName, block));
        }

        /// <summary>
        /// Sizes of at least 1 MiB print in MB and smaller ones in KB, with at most one decimal:
        /// 20971520 gives "20MB" and 1536 gives "1.5KB".
        /// </summary>
        static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024)
                return string.Format("{0:0.#}MB", bytes / (1024.0 * 1024));
            return string.Format("{0:0.#}KB", bytes / 1024.0);
        }
    }
}
