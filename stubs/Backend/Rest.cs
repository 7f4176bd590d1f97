// Stand-in for the Supabase backend's PostgREST tables (/rest/v1) and object storage (/storage/v1); not the real services.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WorldOfRim.Stubs.Backend;

public partial class BackendServer
{
    readonly Dictionary<string, List<JsonObject>> tables = new();
    readonly Dictionary<string, bool> uuidIds = new();             // table -> ids are uuid strings
    readonly Dictionary<string, long> nextId = new();              // table -> next integer id
    readonly Dictionary<string, List<string[]>> unique = new();    // table -> unique column sets besides id
    readonly Dictionary<string, byte[]> storage = new();           // "bucket/path" -> bytes
    DateTime lastStamp = DateTime.MinValue;

    static readonly HashSet<string> Reserved = new() { "select", "order", "limit", "offset", "on_conflict", "columns" };

    List<JsonObject> Rows(string table)
    {
        if (!tables.TryGetValue(table, out var rows)) tables[table] = rows = new List<JsonObject>();
        return rows;
    }

    long NextId(string table) => nextId.TryGetValue(table, out var n) ? n : 1;

    /// <summary>Strictly increasing timestamps, so created_at orders rows by insertion.</summary>
    string Stamp()
    {
        var now = DateTime.UtcNow;
        lastStamp = now > lastStamp ? now : lastStamp.AddTicks(10);
        return Iso(lastStamp);
    }

    Resp Rest(Req req, string table)
    {
        // Any name made of letters, digits and underscores answers, with an unseen one read as an
        // empty table, whereas PostgREST answers 404 for a table its schema lacks. The apikey and
        // Authorization headers are not checked here.
        if (table.Length == 0 || !table.All(c => char.IsLetterOrDigit(c) || c == '_'))
            throw new HttpError(404, "unknown table '" + table + "'");
        var prefer = (req.Header("Prefer") ?? "").Split(',').Select(s => s.Trim()).ToHashSet();
        bool representation = prefer.Contains("return=representation");
        switch (req.Method)
        {
            case "GET":
            {
                var rows = Filter(req, tables.TryGetValue(table, out var all) ? all : new List<JsonObject>());
                rows = Order(rows, req.Q("order"));
                int offset = int.Parse(req.Q("offset") ?? "0", CultureInfo.InvariantCulture);
                var page = rows.Skip(offset);
                if (req.Q("limit") is string lim) page = page.Take(int.Parse(lim, CultureInfo.InvariantCulture));
                return Json(200, Project(page, req.Q("select")));
            }
            case "POST":
            {
                var body = JsonNode.Parse(req.BodyText);
                var incoming = body switch
                {
                    JsonObject o => new List<JsonObject> { o },
                    JsonArray a => a.Select(n => n as JsonObject ?? throw new HttpError(400, "array items must be objects")).ToList(),
                    _ => throw new HttpError(400, "body must be a JSON object or array"),
                };
                string[] conflict = null;
                bool merge = prefer.Contains("resolution=merge-duplicates"), ignore = prefer.Contains("resolution=ignore-duplicates");
                if (merge || ignore) conflict = (req.Q("on_conflict") ?? "id").Split(',').Select(c => c.Trim()).ToArray();
                var written = InsertRows(table, incoming, conflict, ignore);
                return representation ? Json(201, Project(written, req.Q("select"))) : Empty(201);
            }
            case "PATCH":
            {
                var patch = BodyObject(req);
                var rows = Filter(req, tables.TryGetValue(table, out var all) ? all : new List<JsonObject>());
                foreach (var row in rows)
                    foreach (var (k, v) in patch) row[k] = v?.DeepClone();
                return representation ? Json(200, Project(rows, req.Q("select"))) : Empty(204);
            }
            default:
                // DELETE answers 405 here, though PostgREST supports DELETE on tables.
                throw new HttpError(405, "method " + req.Method + " not supported on /rest/v1");
        }
    }

    /// <summary>
    /// Inserts rows, or with conflict columns merges into (or, when ignoreDuplicates, skips) a row
    /// whose conflict columns all equal the incoming ones. Assigns id and created_at when missing.
    /// A plain insert that repeats an id or a declared unique key fails as a whole with 409.
    /// </summary>
    List<JsonObject> InsertRows(string table, List<JsonObject> incoming, string[] conflict, bool ignoreDuplicates)
    {
        var rows = Rows(table);
        var written = new List<JsonObject>();
        var added = new List<JsonObject>();
        long next = NextId(table);
        foreach (var src in incoming)
        {
            var row = src.DeepClone().AsObject();
            var existing = conflict == null ? null : rows.Concat(added).FirstOrDefault(r => conflict.All(c => row[c] != null && Eq(r[c], Text(row[c]))));
            if (existing != null)
            {
                if (ignoreDuplicates) continue;
                foreach (var (k, v) in row) existing[k] = v?.DeepClone();
                written.Add(existing);
                continue;
            }
            foreach (var key in unique.GetValueOrDefault(table, new()).Append(new[] { "id" }))
                if (key.All(c => row[c] != null) && rows.Concat(added).Any(r => key.All(c => Eq(r[c], Text(row[c])))))
                    throw new HttpError(409, "duplicate key value violates unique constraint on " + table + " (" + string.Join(",", key) + ")");
            if (row["id"] == null)
                row["id"] = uuidIds.GetValueOrDefault(table) ? JsonValue.Create(Guid.NewGuid().ToString()) : JsonValue.Create(next);
            if (row["id"] is JsonValue iv && iv.GetValueKind() == JsonValueKind.Number)
                next = Math.Max(next, iv.GetValue<long>() + 1);
            row["created_at"] ??= Stamp();
            added.Add(row);
            written.Add(row);
        }
        rows.AddRange(added);
        nextId[table] = next;
        return written;
    }

    // ------------------------------------------------------------------ filters, order, select

    List<JsonObject> Filter(Req req, List<JsonObject> rows)
    {
        // A filter on a column no row has compares as if the value were null, whereas PostgREST
        // rejects an unknown column with an error.
        var result = rows;
        foreach (var (col, expr) in req.Query.Where(p => !Reserved.Contains(p.Key)))
            result = result.Where(r => Match(r[col], expr)).ToList();
        return result;
    }

    /// <summary>Supports eq, neq, in.(..), is.null|true|false, each optionally prefixed by not.</summary>
    static bool Match(JsonNode v, string expr)
    {
        if (expr.StartsWith("not.")) return !Match(v, expr[4..]);
        int dot = expr.IndexOf('.');
        if (dot < 0) throw new HttpError(400, "filter '" + expr + "' needs an operator (eq., in., ...)");
        string op = expr[..dot], arg = expr[(dot + 1)..];
        bool isNull = v == null || v.GetValueKind() == JsonValueKind.Null;
        // Only eq, neq, in and is are understood; PostgREST operators such as gt, lt, like or
        // ilike answer 400 here.
        return op switch
        {
            "eq" => Eq(v, arg),
            "neq" => !isNull && !Eq(v, arg),
            "in" => ParseList(arg).Any(a => Eq(v, a)),
            "is" => arg switch
            {
                "null" => isNull,
                "true" or "false" => !isNull && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False && Text(v) == arg,
                _ => throw new HttpError(400, "is. takes null, true or false"),
            },
            _ => throw new HttpError(400, "operator '" + op + "' is not supported by this stand-in"),
        };
    }

    /// <summary>(a,b,"c,d") -> [a, b, c,d]</summary>
    static List<string> ParseList(string arg)
    {
        if (!arg.StartsWith('(') || !arg.EndsWith(')')) throw new HttpError(400, "in. takes a list like (a,b)");
        var items = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        foreach (char c in arg[1..^1])
        {
            if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { items.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        items.Add(cur.ToString());
        return items;
    }

    /// <summary>Text form of a value: strings as-is, other scalars as JSON, null for null.</summary>
    static string Text(JsonNode v)
    {
        if (v == null || v.GetValueKind() == JsonValueKind.Null) return null;
        return v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
    }

    static bool Eq(JsonNode v, string arg)
    {
        string t = Text(v);
        if (t == null || arg == null) return false;
        if (t == arg) return true;
        return v.GetValueKind() == JsonValueKind.Number
            && decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && decimal.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a == b;
    }

    static int Compare(JsonNode a, JsonNode b)
    {
        string ta = Text(a), tb = Text(b);
        if (ta == null || tb == null) return ta == null ? (tb == null ? 0 : 1) : -1; // nulls sort as largest
        if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number)
            return decimal.Parse(ta, NumberStyles.Float, CultureInfo.InvariantCulture)
                .CompareTo(decimal.Parse(tb, NumberStyles.Float, CultureInfo.InvariantCulture));
        return string.CompareOrdinal(ta, tb);
    }

    /// <summary>order=col.asc,other.desc (nullsfirst/nullslast accepted).</summary>
    static List<JsonObject> Order(List<JsonObject> rows, string order)
    {
        if (string.IsNullOrEmpty(order)) return rows;
        IOrderedEnumerable<JsonObject> sorted = null;
        foreach (var term in order.Split(','))
        {
            var parts = term.Trim().Split('.');
            string col = parts[0];
            bool desc = parts.Contains("desc");
            bool? nullsFirst = parts.Contains("nullsfirst") ? true : parts.Contains("nullslast") ? false : null;
            Comparison<JsonObject> cmp = (x, y) =>
            {
                bool xn = Text(x[col]) == null, yn = Text(y[col]) == null;
                if (nullsFirst != null && xn != yn) return xn == nullsFirst.Value ? -1 : 1;
                int c = Compare(x[col], y[col]);
                return desc ? -c : c;
            };
            var comparer = Comparer<JsonObject>.Create(cmp);
            sorted = sorted == null ? rows.OrderBy(r => r, comparer) : sorted.ThenBy(r => r, comparer);
        }
        return sorted.ToList();
    }

    /// <summary>select=a,b (or *, alias:col); embedded resources like rel(cols) are ignored.</summary>
    static JsonArray Project(IEnumerable<JsonObject> rows, string select)
    {
        var cols = new List<string>();
        int depth = 0, start = 0;
        string s = string.IsNullOrEmpty(select) ? "*" : select;
        for (int i = 0; i <= s.Length; i++)
        {
            if (i < s.Length && s[i] == '(') depth++;
            else if (i < s.Length && s[i] == ')') depth--;
            else if (i == s.Length || (s[i] == ',' && depth == 0)) { cols.Add(s[start..i].Trim()); start = i + 1; }
        }
        cols.RemoveAll(c => c.Contains('(') || c.Length == 0);
        var result = new JsonArray();
        foreach (var row in rows)
        {
            if (cols.Contains("*")) { result.Add(row.DeepClone()); continue; }
            var o = new JsonObject();
            foreach (var c in cols)
            {
                // A ::type cast is cut off and the value is returned uncast, whereas PostgREST
                // casts it.
                var name = c.Split("::")[0];
                int colon = name.IndexOf(':');
                o[colon < 0 ? name : name[..colon]] = row[colon < 0 ? name : name[(colon + 1)..]]?.DeepClone();
            }
            result.Add(o);
        }
        return result;
    }

    // ------------------------------------------------------------------ storage

    /// <summary>POST/PUT /storage/v1/object/bucket/path stores bytes; GET (also object/public/...) reads them.</summary>
    Resp Storage(Req req, string rest)
    {
        if (req.Method == "GET")
        {
            string key = rest.StartsWith("public/") ? rest["public/".Length..] : rest;
            if (!storage.TryGetValue(key, out var bytes)) throw new HttpError(404, "Object not found");
            // Every stored object is served as image/png, whereas Supabase storage answers with
            // the content type saved at upload.
            return new Resp { Body = bytes, ContentType = "image/png" };
        }
        RequireMethod(req, "POST", "PUT");
        if (rest.Split('/', StringSplitOptions.RemoveEmptyEntries).Length < 2) throw new HttpError(400, "path must be <bucket>/<object path>");
        bool upsert = string.Equals(req.Header("x-upsert"), "true", StringComparison.OrdinalIgnoreCase);
        if (req.Method == "POST" && !upsert && storage.ContainsKey(rest)) throw new HttpError(409, "The resource already exists");
        if (req.Body.Length == 0) throw new HttpError(400, "empty upload");
        storage[rest] = req.Body;
        return Json(200, new JsonObject { ["Key"] = rest });
    }
}
