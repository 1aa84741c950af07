// Stand-in de Resend (api.resend.com): POST /emails comprueba la clave Bearer y los campos obligatorios
// como Resend (401 / 422) y devuelve el id del correo aceptado. No se envía nada.
using System.Text.Json;

namespace StandIn.Hosts;

public static class ResendHost
{
    public const string Host = "api.resend.com";

    public static void Map(WebApplication app)
        => app.MapPost("/emails", async (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            // Any non-empty token after Bearer passes; Resend checks the key itself and rejects
            // unknown ones.
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
                return Error(401, "missing_api_key",
                    "Missing API key in the authorization header. Include the following header 'Authorization: Bearer YOUR_API_KEY' in the request.");

            JsonElement body;
            try
            {
                body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            }
            catch (JsonException)
            {
                return Error(422, "validation_error", "Invalid JSON body.");
            }
            if (body.ValueKind != JsonValueKind.Object)
                return Error(422, "validation_error", "Invalid JSON body.");

            string Text(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            // Only a JSON array is read for to; Resend also takes a single address as a string,
            // which here ends in the missing `to` error.
            var to = body.TryGetProperty("to", out var toEl) && toEl.ValueKind == JsonValueKind.Array
                ? toEl.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : new List<string>();

            foreach (var field in new[] { "from", "subject" })
                if (Text(field).Length == 0)
                    return Error(422, "missing_required_field", $"Missing `{field}` field.");
            if (to.Count == 0 || to.All(t => t.Length == 0))
                return Error(422, "missing_required_field", "Missing `to` field.");
            if (!Text("from").Contains('@'))
                return Error(422, "validation_error",
                    "Invalid `from` field. The email address needs to follow the `email@example.com` or `Name <email@example.com>` format.");
            if (to.FirstOrDefault(t => !t.Contains('@')) is { } bad)
                return Error(422, "validation_error", $"Invalid `to` field. The email address `{bad}` is not valid.");

            return Results.Json(new { id = Guid.NewGuid().ToString() });
        }).RequireHost(Host);

    private static IResult Error(int status, string name, string message)
        => Results.Json(new { statusCode = status, name, message }, statusCode: status);
}
