/*
 * Writes a .docx, .txt, .pdf and .doc into a fresh temp folder and passes each to
 * DocumentAttachment.TryLoad. Word and text files must become text content blocks. The PDF must
 * become a base64 document block. The .doc file must be refused through Success and Error rather
 * than by throwing.
 */
using BrasaVan.AI.Core;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.AI.Tests
{
    public class DocumentAttachmentTests
    {
        [Fact]
        public void Docx_txt_and_pdf_become_content_blocks_and_doc_is_refused()
        {
            // CreateTempSubdirectory gives each run a new, unique folder.
            var dir = Directory.CreateTempSubdirectory("brasavan-attach").FullName;
            var docx = Path.Combine(dir, "spec.docx");
            // The using block closes the package, so the file is complete before TryLoad reads it.
            using (var doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new Document(new Body(
                    new Paragraph(new Run(new Text("Concrete C30/37"))),
                    new Paragraph(new Run(new Text("Steel S355")))));
            }
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "Use low-carbon cement.");
            // The bytes are kept so the base64 in the block can be checked against them exactly.
            var pdfBytes = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");
            File.WriteAllBytes(Path.Combine(dir, "report.pdf"), pdfBytes);
            File.WriteAllText(Path.Combine(dir, "old.doc"), "legacy");

            var word = JObject.FromObject(DocumentAttachment.TryLoad(docx).Document.ContentBlock);
            Assert.Equal("text", (string)word["type"]);
            // Each Word paragraph becomes one line, and the lines are joined with "\n".
            Assert.Equal("Concrete C30/37\nSteel S355", (string)word["text"]);

            var text = DocumentAttachment.TryLoad(Path.Combine(dir, "notes.txt"));
            Assert.Equal("Use low-carbon cement.", (string)JObject.FromObject(text.Document.ContentBlock)["text"]);

            var pdf = JObject.FromObject(DocumentAttachment.TryLoad(Path.Combine(dir, "report.pdf")).Document.ContentBlock);
            Assert.Equal("document", (string)pdf["type"]);
            Assert.Equal("application/pdf", (string)pdf["source"]["media_type"]);
            // The PDF is sent whole as base64, not as extracted text.
            Assert.Equal(Convert.ToBase64String(pdfBytes), (string)pdf["source"]["data"]);

            var legacy = DocumentAttachment.TryLoad(Path.Combine(dir, "old.doc"));
            Assert.False(legacy.Success);
            Assert.StartsWith("Legacy .doc files aren't supported", legacy.Error);
        }
    }
}
