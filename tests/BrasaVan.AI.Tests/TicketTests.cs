/*
 * Submits a support ticket through TicketApiClient to the stub backend. The ticket carries the
 * zipped current session log and a screenshot. The test then opens the files the backend stored
 * under the fixture's ticket folder. A second test checks that a rejected ticket throws with the
 * service's status and message. The session log exists because BackendFixture started the logger.
 */
using System.IO.Compression;
using BrasaVan.AI.Core;
using DalmeZa;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.AI.Tests
{
    [Collection("backend")]
    public class TicketTests
    {
        private readonly BackendFixture _backend;
        public TicketTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Ticket_with_the_zipped_session_log_and_a_screenshot_is_stored_and_numbered()
        {
            // Written before zipping, so the zipped log must contain this line.
            DortaRex.Instance.Info("Ticket test marker line");
            // Success is signalled by a null error, with the attachment in the first element.
            var (log, error) = TicketAttachment.TryZipCurrentSessionLog();
            Assert.Null(error);
            var png = Path.Combine(Directory.CreateTempSubdirectory("brasavan-shot").FullName, "heatmap.png");
            // Arbitrary bytes. They are compared back byte for byte from the stored copy.
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            var (shot, shotError) = TicketAttachment.TryLoadScreenshot(png);
            Assert.Null(shotError);
            using var client = new TicketApiClient(BackendFixture.ApiKey, _backend.BaseUrl);

            var result = await client.SubmitAsync(new TicketSubmitRequestDto
            {
                ReporterEmail = "ana@example.org",
                Source = "Revit",
                Category = "Bug",
                Severity = "High",
                Subject = "Heat map stays coloured",
                Description = "Clearing the heat map leaves the walls red.",
                LogFileName = log.FileName,
                LogFileContentBase64 = log.ContentBase64,
                ScreenshotFileName = shot.FileName,
                ScreenshotContentBase64 = shot.ContentBase64,
            }, default);

            Assert.True(result.Success);
            // Ticket numbers are "BV-" followed by exactly five digits.
            Assert.Matches(@"^BV-\d{5}$", result.TicketNumber);
            // Each ticket is stored in a folder named after its number, holding ticket.json and
            // both attachments under their own file names.
            var stored = Path.Combine(_backend.TicketFolder, result.TicketNumber);
            var ticket = JObject.Parse(File.ReadAllText(Path.Combine(stored, "ticket.json")));
            Assert.Equal("Heat map stays coloured", (string)ticket["Subject"]);
            // The zip must hold exactly one entry, the session log.
            using var zip = ZipFile.OpenRead(Path.Combine(stored, log.FileName));
            using var reader = new StreamReader(zip.Entries.Single().Open());
            Assert.Contains("Ticket test marker line", reader.ReadToEnd());
            Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Path.Combine(stored, "heatmap.png")));
        }

        [Fact]
        public async Task A_rejected_ticket_throws_TicketApiException_with_the_service_message()
        {
            using var client = new TicketApiClient(BackendFixture.ApiKey, _backend.BaseUrl);
            var ex = await Assert.ThrowsAsync<TicketApiException>(() =>
                client.SubmitAsync(new TicketSubmitRequestDto { Subject = "No description" }, default));
            Assert.Equal(400, ex.StatusCode);
            Assert.Equal("A ticket needs a subject and a description.", ex.Message);
        }
    }
}
