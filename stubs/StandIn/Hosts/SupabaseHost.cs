// Stand-in del proyecto Supabase (SupabaseAppConfig.Default: https://project-ref.example): autenticación GoTrue
// (/auth/v1: signup, token por contraseña y por refresh_token, recover, PUT user), las funciones RPC de
// /rest/v1/rpc y las edge functions de /functions/v1. Las tablas (/rest/v1/{tabla}) están en SupabaseRest.cs.
// Todo vive en memoria mientras corre el stand-in. Tokens: aleatorios, ligados a su usuario; el de acceso caduca
// a la hora y entonces responde 401.
// Bearer = SUPABASE_SERVICE_ROLE_KEY → rol de servicio (ve y escribe todo; único que escribe entitlements);
// Bearer = la propia apikey (clave publicable) o sin Bearer → anon. Checkout nunca cambia el plan.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Hosts;

public static class SupabaseHost
{
    public const string Host = "project-ref.example";
    internal enum Role { Anon, User, Service }
    private sealed record Account(Guid Id, string Email, string Password);

    internal static readonly object Gate = new();
    private static readonly Dictionary<Guid, Account> _users = new();
    private static readonly Dictionary<string, (Guid User, DateTime Expires)> _access = new();
    private static readonly Dictionary<string, Guid> _refresh = new();
    private static readonly Dictionary<(Guid, string, string), int> _usage = new();
    private static readonly string[] _kinds = ["asset", "portfolio", "news", "upcoming_dividends"];

    private const int Lifetime = 3600;
    private static string Period => DateTime.UtcNow.ToString("yyyy-MM");

    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("").RequireHost(Host);
        g.MapPost("/auth/v1/signup", SignUp);
        g.MapPost("/auth/v1/token", Token);
        g.MapPost("/auth/v1/recover", async (HttpRequest r) => Str((await Body(r))["email"]) is { Length: > 0 }
            ? Json(new JsonObject()) : Auth(422, "validation_failed", "Password recovery requires an email"));
        g.MapPut("/auth/v1/user", UpdateUser);
        g.MapPost("/rest/v1/rpc/{fn}", Rpc);
        g.MapPost("/functions/v1/{fn}", Function);
        SupabaseRest.Map(g);
    }

    // ---- utilidades compartidas con SupabaseRest y RemoteApiHost ----

    private static readonly JsonSerializerOptions _relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal static IResult Json(JsonNode? node, int status = 200) =>
        Results.Content(node?.ToJsonString(_relaxed) ?? "null", "application/json", null, status);

    internal static IResult Pg(int status, string code, string message) =>
        Json(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = null, ["hint"] = null }, status);

    private static IResult Auth(int status, string code, string msg) =>
        Json(new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = msg }, status);

    /// <summary>Valor de una celda como texto (como lo compara PostgREST); null si es NULL.</summary>
    internal static string? Str(JsonNode? n) => n?.GetValueKind() switch
    {
        null or JsonValueKind.Null => null,
        JsonValueKind.String => n.Deserialize<string>(),
        _ => n.ToJsonString(),
    };

    internal static async Task<JsonObject> Body(HttpRequest r)
    {
        // A malformed or non-object body becomes an empty object, so handlers go on as if every
        // field were missing; GoTrue and PostgREST answer 400 to a body they can't parse.
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Usuario de un token de acceso vigente (también lo usa la API remota).</summary>
    internal static Guid? UserOf(string? token)
    {
        lock (Gate)
            return token is not null && _access.TryGetValue(token, out var a) && a.Expires > DateTime.UtcNow ? a.User : null;
    }

    /// <summary>Rol y usuario de la petición, o el error 401 que daría el gateway.</summary>
    internal static (Role Role, Guid User, IResult? Error) Caller(HttpRequest r)
    {
        var apikey = r.Headers["apikey"].ToString();
        // Any non-empty apikey is taken as the publishable key; the Supabase gateway answers 401
        // to a key that isn't the project's.
        if (apikey.Length == 0)
            return (Role.Anon, Guid.Empty, Json(new JsonObject { ["message"] = "No API key found in request" }, 401));
        var service = Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY");
        var auth = r.Headers.Authorization.ToString();
        var bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        if (bearer.Length == 0) bearer = apikey;
        if (!string.IsNullOrEmpty(service) && bearer == service) return (Role.Service, Guid.Empty, null);
        lock (Gate)
        {
            if (_access.TryGetValue(bearer, out var a))
                return a.Expires > DateTime.UtcNow && _users.ContainsKey(a.User)
                    ? (Role.User, a.User, null)
                    : (Role.Anon, Guid.Empty, Pg(401, "PGRST301", "JWT expired"));
        }
        return bearer == apikey
            ? (Role.Anon, Guid.Empty, null)
            : (Role.Anon, Guid.Empty, Pg(401, "PGRST301", "invalid JWT"));
    }

    // ---- auth ----

    private static JsonObject UserJson(Account a) => new() { ["id"] = a.Id, ["email"] = a.Email };

    private static IResult Session(Account a)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = (a.Id, DateTime.UtcNow.AddSeconds(Lifetime));
        _refresh[refresh] = a.Id;
        // The session holds only the two tokens and a user with id and email; GoTrue also returns
        // token_type, expires_in and expires_at, and a fuller user object.
        return Json(new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["user"] = UserJson(a) });
    }

    private static async Task<IResult> SignUp(HttpRequest r)
    {
        var body = await Body(r);
        var email = Str(body["email"])?.Trim() ?? "";
        var password = Str(body["password"]) ?? "";
        var meta = body["data"] as JsonObject ?? new JsonObject();
        if (!email.Contains('@')) return Auth(400, "validation_failed", "Unable to validate email address: invalid format");
        if (password.Length < 6) return Auth(422, "weak_password", "Password should be at least 6 characters.");
        lock (Gate)
        {
            // Email ya registrado: GoTrue devuelve un usuario ficticio sin identidades (no revela la cuenta).
            if (_users.Values.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                return Json(new JsonObject { ["id"] = Guid.NewGuid(), ["email"] = email, ["identities"] = new JsonArray() });
            var username = Str(meta["username"]) ?? "";
            if (username.Length > 0 && SupabaseRest.Rows("profiles").Any(p =>
                    string.Equals(Str(p["username"]), username, StringComparison.OrdinalIgnoreCase)))
                return Auth(500, "unexpected_failure",
                    "Database error saving new user: duplicate key value violates unique constraint \"profiles_username_key\"");
            var account = new Account(Guid.NewGuid(), email, password);
            _users[account.Id] = account;
            // Disparador de alta: la fila de profiles se crea con los datos del registro.
            SupabaseRest.Insert("profiles", new JsonObject
            {
                ["id"] = account.Id.ToString(), ["name"] = Str(meta["name"]) ?? "", ["username"] = username,
                ["place"] = Str(meta["place"]) ?? "",
            });
            return Session(account);
        }
    }

    private static async Task<IResult> Token(HttpRequest r)
    {
        var body = await Body(r);
        lock (Gate)
        {
            switch (r.Query["grant_type"].ToString())
            {
                case "password":
                    var email = Str(body["email"]) ?? "";
                    var user = _users.Values.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)
                                                                  && u.Password == Str(body["password"]));
                    return user is null ? Grant("Invalid login credentials") : Session(user);
                case "refresh_token":
                    var token = Str(body["refresh_token"]) ?? "";
                    if (!_refresh.Remove(token, out var id) || !_users.TryGetValue(id, out var owner))
                        return Grant("Invalid Refresh Token: Refresh Token Not Found");
                    return Session(owner);
                default:
                    return Json(new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Unsupported grant type" }, 400);
            }
        }

        static IResult Grant(string d) => Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = d }, 400);
    }

    private static async Task<IResult> UpdateUser(HttpRequest r)
    {
        var body = await Body(r);
        var (role, id, error) = Caller(r);
        if (error is not null || role != Role.User)
            return Auth(401, "bad_jwt", "invalid JWT: unable to parse or verify signature, token is expired or invalid");
        lock (Gate)
        {
            var a = _users[id];
            if (Str(body["password"]) is { } password)
            {
                if (password.Length < 6) return Auth(422, "weak_password", "Password should be at least 6 characters.");
                if (password == a.Password) return Auth(422, "same_password", "New password should be different from the old password.");
                a = a with { Password = password };
            }
            if (Str(body["email"]) is { } email)
            {
                if (!email.Contains('@')) return Auth(400, "validation_failed", "Unable to validate email address: invalid format");
                if (_users.Values.Any(u => u.Id != id && u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Auth(422, "email_exists", "A user with this email address has already been registered");
                a = a with { Email = email.Trim() };
            }
            _users[id] = a;
            return Json(UserJson(a));
        }
    }

    // ---- RPC ----

    private static async Task<IResult> Rpc(HttpRequest r, string fn)
    {
        var body = await Body(r);
        var (role, id, error) = Caller(r);
        if (error is not null) return error;
        lock (Gate)
        {
            if (fn == "get_email_by_username")
            {
                var name = Str(body["p_username"]) ?? "";
                var profile = SupabaseRest.Rows("profiles").FirstOrDefault(p =>
                    string.Equals(Str(p["username"]), name, StringComparison.OrdinalIgnoreCase));
                return Json(profile is not null && Guid.TryParse(Str(profile["id"]), out var pid) && _users.TryGetValue(pid, out var u)
                    ? JsonValue.Create(u.Email) : null);
            }
            if (fn is not ("get_current_usage" or "increment_usage" or "consume_recharge_credits" or "report_fund_discovery"))
                return Pg(404, "PGRST202", $"Could not find the function public.{fn} in the schema cache");
            if (role == Role.Anon) return Pg(401, "42501", $"permission denied for function {fn}");

            switch (fn)
            {
                case "get_current_usage":
                    var start = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                    var row = new JsonObject { ["period_start"] = start.ToString("yyyy-MM-dd"), ["period_end"] = start.AddMonths(1).ToString("yyyy-MM-dd") };
                    foreach (var k in _kinds)
                        row[(k == "upcoming_dividends" ? k : k + "_analyses") + "_used"] = _usage.GetValueOrDefault((id, Period, k));
                    return Json(new JsonArray(row));
                case "increment_usage":
                    var kind = Str(body["p_kind"]) ?? "";
                    if (!_kinds.Contains(kind)) return Pg(400, "P0001", $"Tipo de uso no válido: {kind}");
                    var count = _usage[(id, Period, kind)] = _usage.GetValueOrDefault((id, Period, kind)) + 1;
                    return Json(count);
                case "consume_recharge_credits":
                    var wanted = (int?)body["p_count"] ?? 1;
                    var ent = Entitlement(id);
                    var balance = (int?)ent?["recharge_credits"] ?? 0;
                    if (ent is null || balance < wanted) return Pg(400, "P0001", "Créditos de recarga insuficientes");
                    ent["recharge_credits"] = balance - wanted;
                    return Json(balance - wanted);
                default: // report_fund_discovery
                    var ticker = Str(body["p_ticker"])?.Trim() ?? "";
                    if (ticker.Length == 0) return Pg(400, "P0001", "p_ticker vacío");
                    var fund = SupabaseRest.Rows("fund_catalog").FirstOrDefault(f => Str(f["ticker"]) == ticker);
                    if (fund is null)
                        SupabaseRest.Insert("fund_catalog", new JsonObject
                        {
                            ["ticker"] = ticker, ["name"] = Str(body["p_name"]) ?? "", ["currency"] = Str(body["p_currency"]) ?? "",
                            ["isin"] = Str(body["p_isin"]) ?? "", ["fund_type"] = Str(body["p_type"]) ?? "fund",
                            ["times_selected"] = 1, ["first_seen"] = DateTime.UtcNow.ToString("O"),
                        });
                    else
                        fund["times_selected"] = ((int?)fund["times_selected"] ?? 0) + 1;
                    return Results.NoContent();
            }
        }
    }

    private static JsonObject? Entitlement(Guid account) =>
        SupabaseRest.Rows("entitlements").FirstOrDefault(e => string.Equals(Str(e["account_id"]), account.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Cuota del análisis hecho en el servidor (API remota): cuenta un análisis de activo del mes si el plan
    /// (fila activa de entitlements; sin fila, gratuito) lo permite o quedan créditos de recarga.
    /// </summary>
    internal static bool TryCountAnalysis(Guid account)
    {
        lock (Gate)
        {
            var owner = SupabaseRest.Rows("profiles").Any(p => Str(p["id"]) == account.ToString() && Str(p["is_owner_account"]) == "true");
            var ent = Entitlement(account);
            var plan = ent is not null && Str(ent["status"]) == "active" ? Str(ent["plan"]) : "free";
            var limit = owner ? int.MaxValue : plan switch { "premium" => 30, "lite" => 4, _ => 0 };
            var used = _usage.GetValueOrDefault((account, Period, "asset"));
            if (used < limit)
                _usage[(account, Period, "asset")] = used + 1;
            else if ((int?)ent?["recharge_credits"] is > 0 and var credits)
                ent!["recharge_credits"] = credits - 1;
            else
                return false;
            return true;
        }
    }

    // ---- edge functions ----

    private static async Task<IResult> Function(HttpRequest r, string fn)
    {
        var body = await Body(r);
        var (role, id, _) = Caller(r);
        if (role != Role.User) return Json(new JsonObject { ["code"] = 401, ["message"] = "Invalid JWT" }, 401);
        lock (Gate)
        {
            switch (fn)
            {
                case "hyper-processor":
                    // Checkout: devuelve la URL de pago; el plan solo cambiaría con el webhook de pago real.
                    var plan = Str(body["plan"]) ?? "";
                    return plan.StartsWith("lite") || plan.StartsWith("premium")
                        ? Json(new JsonObject { ["url"] = $"https://checkout.stripe.com/c/pay/cs_test_{NewToken()}" })
                        : Json(new JsonObject { ["error"] = "Plan no válido." }, 400);
                case "update-subscription-renewal":
                    if (body["auto_renew"] is not JsonValue v || !v.TryGetValue<bool>(out var autoRenew))
                        return Json(new JsonObject { ["error"] = "Falta auto_renew." }, 400);
                    var ent = Entitlement(id);
                    if (ent is null || Str(ent["status"]) != "active" || Str(ent["plan"]) is null or "free")
                        return Json(new JsonObject { ["error"] = "No hay ninguna suscripción activa." }, 400);
                    ent["cancel_at_period_end"] = !autoRenew;
                    return Json(new JsonObject { ["success"] = true, ["cancel_at_period_end"] = !autoRenew });
                case "delete-account":
                    if (Str(body["confirm"]) != "ELIMINAR")
                        return Json(new JsonObject { ["error"] = "Confirmación no válida." }, 400);
                    _users.Remove(id);
                    foreach (var t in _access.Where(kv => kv.Value.User == id).Select(kv => kv.Key).ToList()) _access.Remove(t);
                    foreach (var t in _refresh.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) _refresh.Remove(t);
                    SupabaseRest.RemoveOwned(id);
                    return Json(new JsonObject { ["success"] = true });
                default:
                    return Json(new JsonObject { ["error"] = "Requested function was not found" }, 404);
            }
        }
    }
}
