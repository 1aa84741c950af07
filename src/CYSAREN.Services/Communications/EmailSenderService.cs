/*
 * Sends one transactional email through the Resend HTTP API and returns the outcome as a success
 * flag plus error text instead of throwing. A single shared instance holds one HttpClient with a
 * 30-second timeout and reuses it for every call. Callers pass the API key, sender and recipients
 * on each call, so the class keeps no per-call state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace CYSAREN.Services.Communications;

/// <summary>
/// Cliente HTTP genérico para enviar correos transaccionales vía Resend.
/// </summary>
public sealed class EmailSenderService
{
    /// <summary>
    /// One client lives as long as the singleton, so connections are reused across sends. A request
    /// that takes longer than 30 seconds throws and is handled by the catch below.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static EmailSenderService Instance
    {
        get => _instance;
    }

    private static readonly EmailSenderService _instance = new();

    private EmailSenderService()
    {
        // Constructor privado para Singleton
    }

    /// <summary>
    /// Envía un correo transaccional a través de Resend (https://resend.com).
    /// </summary>
    public async Task<(bool ok, string? error)> SendAsync(
        string apiKey,
        string fromAddress,
        string toAddress,
        string subject,
        string htmlBody,
        string? replyTo = null)
    {
        try
        {
            // The recipient string is split on commas, with entries trimmed and empties dropped,
            // so "a , b ," sends to two recipients.
            var payload = new Dictionary<string, object?>
            {
                ["from"] = fromAddress,
                ["to"] = toAddress.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                ["subject"] = subject,
                ["html"] = htmlBody
            };

            // reply_to is left out of the JSON entirely when replyTo is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(replyTo))
            {
                payload["reply_to"] = replyTo;
            }

            var request = new HttpRequestMessage(
                HttpMethod.Post, "https://api.resend.com/emails")
            {
                Content = JsonContent.Create(payload)
            };

            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);

            using var response = await _http.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                return (true, null);
            }

            // On a non-success status the response body is kept in the error, giving text such as
            // "Resend 422: {...}".
            var details = await response.Content.ReadAsStringAsync();
            return (false, $"Resend {(int)response.StatusCode}: {details}");
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and serialization errors all come back as (false,
            // message), so callers only need to check the tuple.
            return (false, ex.Message);
        }
    }
}
