/*
 * Turns a message a user writes into an HTML email and forwards it to the support mailbox through
 * EmailSenderService.Instance. Configuration is read from environment variables on every call.
 * RESEND_API_KEY and RESEND_FROM_EMAIL are required, and SUPPORT_EMAIL is optional with a built-in
 * fallback. The sender's email becomes the reply-to address, so answering the email reaches the
 * user directly. Technical failure details go to the console, while the caller receives a
 * user-facing Spanish message.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CYSAREN.Services.Communications;

/// <summary>
/// Reenvía al correo de soporte el mensaje que el usuario escribe en la app,
/// usando Resend a través de <see cref="EmailSenderService"/>.
/// </summary>
public static class SupportRequestService
{
    public static async Task<(bool ok, string? error)> SendAsync(
        string senderName,
        string? senderEmail,
        string subject,
        string message)
    {
        string? apiKey = Environment.GetEnvironmentVariable("RESEND_API_KEY");
        string? fromAddress = Environment.GetEnvironmentVariable("RESEND_FROM_EMAIL");

        // If either value is missing, nothing is sent and no HTTP call is made.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromAddress))
        {
            return (false, "El envío de correo no está configurado en el servidor (faltan RESEND_API_KEY/RESEND_FROM_EMAIL).");
        }
        string? supportEmail = Environment.GetEnvironmentVariable("SUPPORT_EMAIL");
        if (string.IsNullOrWhiteSpace(supportEmail))
        {
            supportEmail = DefaultSupportEmail;
        }

        string html = BuildHtml(senderName, senderEmail, subject, message);

        // senderEmail is passed as replyTo. When it is null or blank, EmailSenderService omits
        // reply_to. The subject always gets the support prefix.
        var (ok, error) = await EmailSenderService.Instance.SendAsync(
            apiKey, fromAddress, supportEmail,
            "[Soporte J.A.M.] " + subject, html, senderEmail);

        if (!ok)
        {
            // The raw provider error is only logged. The returned text names the support address
            // so the user has another way to make contact.
            Console.WriteLine("SupportRequestService: envío fallido — " + error);
            return (false, "No se pudo enviar el mensaje. Inténtalo de nuevo en unos minutos o escríbenos directamente a " + supportEmail + ".");
        }

        return (true, null);
    }

    private static string BuildHtml(
        string senderName, string? senderEmail, string subject, string message)
    {
        // Every user-supplied value is HTML-encoded before it is joined into markup, so characters
        // such as < or & appear as text.
        string safeName = WebUtility.HtmlEncode(senderName);
        // A null sender email produces empty parentheses in the "De:" line and in the closing
        // note.
        string safeEmail = WebUtility.HtmlEncode(senderEmail ?? "");
        string safeSubject = WebUtility.HtmlEncode(subject);
        // Newlines become <br> after encoding. Replacing them before encoding would turn the tag
        // itself into visible "&lt;br&gt;".
        string safeMessage = WebUtility.HtmlEncode(message).Replace("\n", "<br>");

        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Arial,sans-serif; color:#1a1a1a; max-width:560px;\">");
        sb.Append("\n  <h2 style=\"margin:0 0 12px;\">Nuevo mensaje de soporte</h2>");
        sb.Append("\n  <p style=\"margin:0 0 4px;\"><strong>De:</strong> " + safeName + " (" + safeEmail + ")</p>");
        sb.Append("\n  <p style=\"margin:0 0 16px;\"><strong>Asunto:</strong> " + safeSubject + "</p>");
        sb.Append("\n  <div style=\"padding:14px 16px; background:#f4f4f4; border-radius:8px; white-space:pre-wrap;\">" + safeMessage + "</div>");
        sb.Append("\n  <p style=\"margin:18px 0 0; font-size:12px; color:#666;\">Responder a este correo contesta directamente a " + safeEmail + ".</p>");
        sb.Append("\n</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Recipient used when SUPPORT_EMAIL is unset or blank.
    /// </summary>
    private static readonly string DefaultSupportEmail = "contacto@helpdesk.example";
}
