// Stand-in de PostgREST del proyecto Supabase (https://project-ref.example/rest/v1/{tabla}): tablas en memoria,
// sin esquema, con los filtros que usa el código (col=eq|ilike|in.valor, or=(…) con and(…) anidados), select=,
// order=col.asc|desc[.nullslast], limit=; POST inserta o hace upsert (on_conflict + Prefer:
// resolution=merge-duplicates), PATCH con filtro; Prefer: return=representation|minimal.
// Seguridad de filas: un usuario solo ve y escribe las filas cuya columna de dueño (user_id / account_id /
// id en profiles) es la suya; anon solo lee tablas sin dueño; algunas tablas solo las escribe la clave de servicio.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static StandIn.Hosts.SupabaseHost;

namespace StandIn.Hosts;

internal static class SupabaseRest
{
    private static readonly Dictionary<string, List<JsonObject>> _tables = new();

    // Clave única (la de on_conflict por defecto) de cada tabla; las demás usan user_id (tablas *_data) o id.
    private static readonly Dictionary<string, string> _keys = new()
    {
        ["entitlements"] = "account_id", ["asset_catalog"] = "ticker,market", ["asset_alias_votes"] = "alias_key,user_id",
        ["asset_aliases"] = "alias_key", ["fund_ai_profile"] = "key", ["asset_prices"] = "ticker", ["fund_catalog"] = "ticker",
        ["asset_fundamentals_cache"] = "ticker", ["asset_ai_analysis_cache"] = "ticker", ["asset_dividend_analysis_cache"] = "ticker",
    };

    // Tablas que solo escribe el rol de servicio (planes, catálogo revisado, equiparaciones y precios colectivos).
    private static readonly HashSet<string> _serviceWrites = ["entitlements", "fund_catalog", "asset_aliases", "asset_prices"];

    // Valores por defecto de columnas (como los DEFAULT de las tablas reales).
    private static readonly Dictionary<string, string> _defaults = new()
    {
        ["entitlements"] = """{"plan":"free","status":"active","recharge_credits":0,"cancel_at_period_end":false}""",
        ["profiles"] = """{"name":"","username":"","tax_id":"","address":"","is_owner_account":false,"monthly_digest_enabled":true}""",
        ["portfolio_owners"] = """{"tax_id":"","address":""}""",
        ["fund_catalog"] = """{"data_ticker":"","name":"","managing_entity":"","category":"","currency":"","isin":"","fund_type":"fund","status":"pending","times_selected":0}""",
    };

    internal static string? Owner(string table) => table switch
    {
        "profiles" => "id",
        "portfolio_owners" or "entitlements" => "account_id",
        "asset_alias_votes" => "user_id",
        _ => table.EndsWith("_data") ? "user_id" : null,
    };

    private static string[] Key(string table) =>
        (_keys.GetValueOrDefault(table) ?? (Owner(table) == "user_id" ? "user_id" : "id")).Split(',');

    internal static List<JsonObject> Rows(string table) =>
        _tables.TryGetValue(table, out var rows) ? rows : _tables[table] = new();

    internal static JsonObject Insert(string table, JsonObject values)
    {
        var row = _defaults.TryGetValue(table, out var d) ? (JsonObject)JsonNode.Parse(d)! : new JsonObject();
        foreach (var (k, v) in values) row[k] = v?.DeepClone();
        if (Key(table) is ["id"] && Str(row["id"]) is null) row["id"] = Guid.NewGuid().ToString();
        Rows(table).Add(row);
        return row;
    }

    /// <summary>Borra las filas de todas las tablas cuyo dueño es la cuenta (ON DELETE CASCADE).</summary>
    internal static void RemoveOwned(Guid account)
    {
        foreach (var (table, rows) in _tables)
            if (Owner(table) is { } owner)
                rows.RemoveAll(r => Same(r[owner], account));
    }

    private static bool Same(JsonNode? cell, Guid id) => string.Equals(Str(cell), id.ToString(), StringComparison.OrdinalIgnoreCase);

    internal static void Map(IEndpointRouteBuilder g) =>
        g.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH"], Handle);

    private static async Task<IResult> Handle(HttpContext ctx, string table)
    {
        var req = ctx.Request;
        var (role, uid, error) = Caller(req);
        if (error is not null) return error;
        var owner = Owner(table);
        var prefer = string.Join(",", req.Headers["Prefer"].ToArray());
        var representation = prefer.Contains("return=representation");
        var select = req.Query["select"].ToString();
        Func<JsonObject, bool> filter;
        try { filter = Filter(req.Query); }
        catch (FormatException e) { return Pg(400, "PGRST100", e.Message); }

        bool Visible(JsonObject r) => role == Role.Service || owner is null || role == Role.User && Same(r[owner], uid);

        JsonNode? body = null;
        if (req.Method is "POST" or "PATCH")
        {
            try { body = await JsonNode.ParseAsync(req.Body); }
            catch { return Pg(400, "PGRST102", "Empty or invalid json"); }
            if (body is not (JsonObject or JsonArray)) return Pg(400, "PGRST102", "Empty or invalid json");
        }
        if (req.Method != "GET" && (role == Role.Anon || role == Role.User && _serviceWrites.Contains(table)))
            return Rls(role, table);
        // La cuenta de propietario (plan sin límites) solo la marca el rol de servicio.
        if (role == Role.User && table == "profiles" && body?.ToJsonString().Contains("\"is_owner_account\"") == true)
            return Rls(role, table);

        lock (Gate)
        {
            var rows = Rows(table);
            var matched = rows.Where(r => Visible(r) && filter(r)).ToList();
            switch (req.Method)
            {
                case "GET":
                    IEnumerable<JsonObject> result = Order(matched, req.Query["order"].ToString());
                    // Only limit is read. Offset and the Range request header, which PostgREST
                    // also uses for paging, are ignored here, so results always start at the first
                    // matching row.
                    if (int.TryParse(req.Query["limit"], out var limit)) result = result.Take(limit);
                    return Json(Project(result, select));

                case "POST":
                    var items = body is JsonArray arr ? arr.OfType<JsonObject>().ToList() : [(JsonObject)body!];
                    var conflict = req.Query["on_conflict"].ToString() is { Length: > 0 } oc ? oc.Split(',') : Key(table);
                    var written = new List<JsonObject>();
                    foreach (var item in items)
                    {
                        if (role == Role.User && owner is not null)
                        {
                            item[owner] ??= uid.ToString(); // DEFAULT auth.uid()
                            if (!Same(item[owner], uid)) return Rls(role, table);
                        }
                        var existing = conflict.All(c => item.ContainsKey(c))
                            ? rows.FirstOrDefault(r => conflict.All(c => Str(r[c]) == Str(item[c])))
                            : null;
                        if (existing is null && Unique(table, item, null) is { } dup) return dup;
                        if (existing is null)
                            written.Add(Insert(table, item));
                        else if (prefer.Contains("resolution=merge-duplicates"))
                        {
                            if (!Visible(existing)) return Rls(role, table);
                            foreach (var (k, v) in item) existing[k] = v?.DeepClone();
                            written.Add(existing);
                        }
                        else
                            return Pg(409, "23505", $"duplicate key value violates unique constraint \"{table}_pkey\"");
                    }
                    return representation ? Json(Project(written, select), 201) : Results.StatusCode(201);

                default: // PATCH
                    var values = body as JsonObject ?? new JsonObject();
                    foreach (var r in matched)
                        if (Unique(table, values, r) is { } dup) return dup;
                    foreach (var r in matched)
                        foreach (var (k, v) in values) r[k] = v?.DeepClone();
                    return representation ? Json(Project(matched, select)) : Results.NoContent();
            }
        }
    }

    private static IResult Rls(Role role, string table) =>
        Pg(role == Role.Anon ? 401 : 403, "42501", $"new row violates row-level security policy for table \"{table}\"");

    // profiles.username es UNIQUE (además de la clave de cada tabla).
    private static IResult? Unique(string table, JsonObject values, JsonObject? self) =>
        table == "profiles" && Str(values["username"]) is { Length: > 0 } name
        && Rows(table).Any(p => p != self && !Same(p["id"], Guid.TryParse(Str(values["id"]), out var g) ? g : Guid.Empty)
                                && string.Equals(Str(p["username"]), name, StringComparison.OrdinalIgnoreCase))
            ? Pg(409, "23505", "duplicate key value violates unique constraint \"profiles_username_key\"")
            : null;

    private static JsonArray Project(IEnumerable<JsonObject> rows, string select)
    {
        // Select items are taken as bare column names, and a name the row lacks is silently
        // dropped. PostgREST also accepts aliases, casts and embedded relations, and answers 400
        // for a column that does not exist.
        var cols = select is "" or "*" ? null : select.Split(',', StringSplitOptions.TrimEntries);
        return new JsonArray(rows.Select(r => (JsonNode)(cols is null
            ? r.DeepClone()
            : new JsonObject(cols.Where(r.ContainsKey).Select(c => KeyValuePair.Create(c, r[c]?.DeepClone()))))).ToArray());
    }

    // ---- filtros ----

    private static Func<JsonObject, bool> Filter(IQueryCollection query)
    {
        var parts = new List<Func<JsonObject, bool>>();
        foreach (var (key, values) in query)
            foreach (var value in values)
            {
                if (key is "select" or "order" or "limit" or "on_conflict") continue;
                // Only the or key is parsed as a logic tree. A top-level and=(…) is read as a
                // filter on a column named and, and fails with 400, whereas PostgREST accepts it.
                parts.Add(key == "or" ? Logic(key, value!) : Condition(key, value!));
            }
        return r => parts.All(p => p(r));
    }

    private static Func<JsonObject, bool> Logic(string op, string list)
    {
        if (!list.StartsWith('(') || !list.EndsWith(')')) throw new FormatException($"failed to parse logic tree ({list})");
        var any = op == "or";
        var items = Split(list[1..^1]).Select(item =>
        {
            var m = Regex.Match(item, @"^(and|or)(\(.*\))$", RegexOptions.Singleline);
            if (m.Success) return Logic(m.Groups[1].Value, m.Groups[2].Value);
            var dot = item.IndexOf('.');
            if (dot < 0) throw new FormatException($"failed to parse logic tree ({list})");
            return Condition(item[..dot], item[(dot + 1)..]);
        }).ToList();
        return r => any ? items.Any(i => i(r)) : items.All(i => i(r));
    }

    private static Func<JsonObject, bool> Condition(string column, string expr)
    {
        var dot = expr.IndexOf('.');
        if (dot < 0) throw new FormatException($"failed to parse filter ({expr})");
        var op = expr[..dot];
        var value = Unquote(expr[(dot + 1)..]);
        // Only eq, ilike and in are recognised here. Any other PostgREST operator, such as neq,
        // gt, is or the not. prefix, ends in a 400 instead of being applied.
        Func<string?, bool> test = op switch
        {
            "eq" => x => x == value,
            "ilike" => ILike(value),
            "in" when value.StartsWith('(') && value.EndsWith(')') => In(Split(value[1..^1]).Select(Unquote).ToHashSet()),
            _ => throw new FormatException($"failed to parse filter ({op}.{value})"),
        };
        // A column the row does not have reads as null and simply fails to match, where PostgREST
        // rejects a filter on an unknown column.
        return r => test(Str(r[column]));
    }

    private static Func<string?, bool> In(HashSet<string> set) => x => x is not null && set.Contains(x);

    private static Func<string?, bool> ILike(string pattern)
    {
        var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace("%", ".*").Replace("_", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return x => x is not null && regex.IsMatch(x);
    }

    private static string Unquote(string s) =>
        s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1].Replace("\\\"", "\"") : s;

    // Separa por comas de primer nivel (respeta paréntesis y comillas).
    private static List<string> Split(string s)
    {
        var parts = new List<string>();
        var depth = 0;
        var quoted = false;
        var start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '"') quoted = !quoted;
            else if (!quoted && s[i] == '(') depth++;
            else if (!quoted && s[i] == ')') depth--;
            else if (!quoted && depth == 0 && s[i] == ',') { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>
    /// Values compare numerically when both parse as numbers and by ordinal text otherwise, not by
    /// the column type as in PostgreSQL.
    /// </summary>
    private static int Compare(string a, string b) =>
        double.TryParse(a, System.Globalization.CultureInfo.InvariantCulture, out var x)
        && double.TryParse(b, System.Globalization.CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y)
            : string.CompareOrdinal(a, b);

    private static IEnumerable<JsonObject> Order(IEnumerable<JsonObject> rows, string order)
    {
        IOrderedEnumerable<JsonObject>? sorted = null;
        foreach (var term in order.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = term.Split('.');
            var desc = p.Contains("desc");
            // Nulls go first only for desc without nullslast. An asc.nullsfirst modifier, which
            // PostgREST honours, is ignored here and nulls stay last.
            var nullsFirst = desc && !p.Contains("nullslast");
            var comparer = Comparer<JsonObject>.Create((a, b) =>
            {
                string? x = Str(a[p[0]]), y = Str(b[p[0]]);
                if (x is null || y is null) return x == y ? 0 : (x is null) == nullsFirst ? -1 : 1;
                return desc ? -Compare(x, y) : Compare(x, y);
            });
            sorted = sorted is null ? rows.OrderBy(r => r, comparer) : sorted.ThenBy(r => r, comparer);
        }
        return sorted ?? rows;
    }
}
