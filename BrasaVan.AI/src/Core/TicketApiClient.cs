/*
 * Posts a bug report as JSON to the ticket endpoint and turns every failure into a
 * TicketApiException, so callers catch one exception type. The constructor sets up one HttpClient
 * for the life of the object, with its base address, a two-minute timeout and the optional key
 * header. SubmitAsync serializes the request, posts it and reads the body, and Dispose releases
 * the client.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Api;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// Sends bug reports to the BrasaVan ticket API with the same X-API-Key and bearer session as
    /// the chat proxy.
    /// </summary>
    public class TicketApiClient : IDisposable
    {
        private const string TicketsPath = "/api/v2/tickets";

        private readonly HttpClient _http;

        public TicketApiClient(string apiKey, string baseUrl)
        {
            _http = new HttpClient(new ApiSessionHandler())
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromMinutes(2)
            };
            // A null or empty key sends no X-API-Key header at all, rather than an empty one.
            if (!string.IsNullOrEmpty(apiKey))
                _http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        }

        /// <summary>
        /// Returns the API's answer; a non-success status, a timeout or a network error throws
        /// TicketApiException.
        /// </summary>
        public async Task<TicketSubmitResponseDto> SubmitAsync(TicketSubmitRequestDto request, CancellationToken ct)
        {
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                // A TaskCanceledException while the caller's token is not cancelled is taken as
                // the client's own timeout. When the caller cancels, the filter does not match and
                // the cancellation propagates unchanged.
                response = await _http.PostAsync(TicketsPath, content, ct);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TicketApiException("The ticket service did not answer in time. Check your connection.");
            }
            catch (HttpRequestException ex)
            {
                throw new TicketApiException("Network error: " + ex.Message);
            }

            using (response)
            {
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    string message = null;
                    // The error body is parsed only to lift its Message. Malformed JSON is
                    // swallowed, and a blank message falls back to the status text, for example
                    // "Ticket API error 503.".
                    try { message = JsonConvert.DeserializeObject<TicketSubmitResponseDto>(body)?.Message; }
                    catch (JsonException) { }
                    throw new TicketApiException(
                        string.IsNullOrWhiteSpace(message) ? $"Ticket API error {(int)response.StatusCode}." : message,
                        (int)response.StatusCode);
                }
                // A body that deserializes to null becomes a failed response instead of a null
                // return, so callers can always read Success.
                return JsonConvert.DeserializeObject<TicketSubmitResponseDto>(body)
                       ?? new TicketSubmitResponseDto { Success = false, Message = "The ticket service sent an empty answer." };
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
