// Stand-in for Azure Resource Graph used in tests and local runs: runs the part of the query language the engine's queries use (where, extend, project, join, order by, take) over the stored resources.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static CloudStandIn.S;
using Row = System.Text.Json.Nodes.JsonObject;
using Fn = System.Func<System.Text.Json.Nodes.JsonObject, object>;

namespace CloudStandIn;

/// <summary>
/// Query tokenizes the request's query, then Run splits it at top-level pipes into stages that
/// filter, reshape, sort, limit or join the rows that Table builds, and Query pages the result by
/// $top and $skipToken. Parser P compiles each where, extend, project and order expression into a
/// delegate over one row. Any operator or function outside this set throws, and Query turns the
/// exception into a 400 BadRequest, where Resource Graph would run the query.
/// </summary>
public static class Kql
{
    record Tok(char K, string V); // K: i identifier, s string, n number, o operator

    public static R Query(JsonObject body)
    {
        var subs = (body["subscriptions"] as JsonArray)?.Select(Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<Row> rows;
        try { rows = Run(Tokens(Str(body, "query") ?? ""), subs); }
        catch (Exception ex) { return new(400, Error("BadRequest", "Please provide below info when asking for support: query is invalid. " + ex.Message)); }
        var opt = body["options"] as JsonObject;
        int top = opt?["$top"]?.GetValue<int>() ?? Int("graphPageSize", 1000), skip = Str(opt, "$skipToken") is string st && st != "" ? int.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(st))) : 0;
        var page = rows.Skip(skip).Take(top).ToArray();
        var o = new JsonObject { ["totalRecords"] = rows.Count, ["count"] = page.Length, ["data"] = new JsonArray(page), ["facets"] = new JsonArray(), ["resultTruncated"] = "false" };
        if (skip + top < rows.Count) o["$skipToken"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((skip + top).ToString()));
        return new(200, o);
    }

    /// <summary>Rows of "Resources" (top-level resources) or "ResourceContainers" (subscriptions and resource groups), shaped as Resource Graph shows them.</summary>
    static List<Row> Table(string name, HashSet<string> subs) => Res.Values.Select(r =>
    {
        var (id, type) = (Str(r, "id"), (Str(r, "type") ?? "").ToLowerInvariant());
        var m = Regex.Match(id, "^/subscriptions/([^/]+)(?:/resourceGroups/([^/]+))?", RegexOptions.IgnoreCase);
        bool container = type is "microsoft.resources/subscriptions" or "microsoft.resources/resourcegroups";
        if (!m.Success || subs?.Contains(m.Groups[1].Value) == false || (Eq(name, "resourcecontainers") ? !container : container || type.Count(c => c == '/') != 1 || type.StartsWith("microsoft.quota"))) return null;
        bool sub = type == "microsoft.resources/subscriptions";
        return new Row
        {
            ["id"] = id, ["name"] = Str(r, sub ? "displayName" : "name"), ["type"] = type == "microsoft.resources/resourcegroups" ? "microsoft.resources/subscriptions/resourcegroups" : type,
            ["tenantId"] = Tenant, ["kind"] = Str(r, "kind") ?? "", ["location"] = (Str(r, "location") ?? "").ToLowerInvariant(), ["resourceGroup"] = m.Groups[2].Value.ToLowerInvariant(),
            ["subscriptionId"] = m.Groups[1].Value, ["sku"] = r["sku"]?.DeepClone(), ["properties"] = sub ? new JsonObject { ["state"] = Str(r, "state") } : r["properties"]?.DeepClone(),
            ["tags"] = r["tags"]?.DeepClone() ?? new JsonObject()
        };
    }).Where(x => x != null).OrderBy(x => Str(x, "id"), StringComparer.OrdinalIgnoreCase).ToList();

    static List<Tok> Tokens(string q)
    {
        var t = new List<Tok>();
        for (int i = 0, j; i < q.Length; i = j)
        {
            char c = q[i];
            j = i + 1;
            if (char.IsWhiteSpace(c)) continue;
            if (c is '"' or '\'')
            {
                var sb = new StringBuilder();
                for (; j < q.Length && q[j] != c; j++) sb.Append(q[j] == '\\' ? q[++j] : q[j]);
                j++; t.Add(new('s', sb.ToString()));
            }
            else if (char.IsDigit(c)) { while (j < q.Length && (char.IsDigit(q[j]) || q[j] == '.')) j++; t.Add(new('n', q[i..j])); }
            else if (char.IsLetter(c) || c is '_' or '$') { while (j < q.Length && (char.IsLetterOrDigit(q[j]) || q[j] is '_' or '$')) j++; t.Add(new('i', q[i..j])); }
            else if (i + 1 < q.Length && q.Substring(i, 2) is "==" or "!=" or "=~" or "!~" or "<=" or ">=") { j++; t.Add(new('o', q.Substring(i, 2))); }
            else t.Add(new('o', c.ToString()));
        }
        return t;
    }

    static List<List<Tok>> Split(List<Tok> t, string sep)
    {
        var parts = new List<List<Tok>> { new() };
        int depth = 0;
        foreach (var x in t)
        {
            if (x.K == 'o') depth += x.V is "(" or "[" ? 1 : x.V is ")" or "]" ? -1 : 0;
            if (depth == 0 && x.K == 'o' && x.V == sep) parts.Add(new()); else parts[^1].Add(x);
        }
        return parts;
    }

    static bool Is(Tok t, string v) => t != null && t.K != 's' && Eq(t.V, v);

    static List<Row> Run(List<Tok> toks, HashSet<string> subs)
    {
        var stages = Split(toks, "|");
        var rows = Table(stages[0][0].V, subs);
        foreach (var st in stages.Skip(1).Where(s => s.Count > 0))
        {
            var (op, rest) = (st[0].V.ToLowerInvariant(), st.Skip(1).ToList());
            if (op == "where") { var c = new P(rest).Parse(); rows = rows.Where(r => Truth(c(r))).ToList(); }
            else if (op is "extend" or "project")
            {
                var cols = Split(rest, ",").Where(c => c.Count > 0).Select(c => c.Count > 1 && c[1].V == "=" ? (c[0].V, new P(c.Skip(2).ToList()).Parse()) : (c.Last().V, new P(c).Parse())).ToList();
                rows = rows.Select(r =>
                {
                    var o = op == "extend" ? (Row)r.DeepClone() : new Row();
                    foreach (var (n, v) in cols.Select(c => (c.Item1, c.Item2(r))).ToList()) o[n] = Node(v);
                    return o;
                }).ToList();
            }
            else if (op is "order" or "sort")
            {
                var keys = Split(rest.Skip(1).ToList(), ",").Select(k => (new P(k.Where(x => !Is(x, "asc") && !Is(x, "desc")).ToList()).Parse(), k.Count > 0 && Is(k[^1], "asc"))).ToList();
                rows.Sort((a, b) => keys.Select(k => Compare(k.Item1(a), k.Item1(b)) * (k.Item2 ? 1 : -1)).FirstOrDefault(c => c != 0)); // KQL sorts descending unless told
            }
            else if (op is "take" or "limit") rows = rows.Take(int.Parse(rest[0].V)).ToList();
            else if (op == "join") rows = Join(rows, rest, subs);
            else throw new Exception($"Operator '{op}' is not supported by the stand-in.");
        }
        return rows;
    }

    /// <summary>join [kind=leftouter|inner|innerunique] (sub-query) on col | on $left.a == $right.b; right columns whose names clash get a number.</summary>
    static List<Row> Join(List<Row> left, List<Tok> t, HashSet<string> subs)
    {
        int i = Is(t[0], "kind") ? 3 : 0, close = i, depth = 0;
        var kind = i > 0 ? t[2].V.ToLowerInvariant() : "innerunique";
        for (; close < t.Count; close++) if (t[close].K == 'o' && (depth += t[close].V == "(" ? 1 : t[close].V == ")" ? -1 : 0) == 0) break;
        var right = Run(t.GetRange(i + 1, close - i - 1), subs);
        var on = t.Skip(close + 2).ToList();
        // Only the first key is used when several comma-separated keys follow on, unlike KQL,
        // which matches rows on all of them.
        var eq = on.FindIndex(x => x.V == "==");
        var (lk, rk) = eq < 0 ? (on[0].V, on[0].V) : Is(on[0], "$right") ? (on[^1].V, on[eq - 1].V) : (on[eq - 1].V, on[^1].V);
        var result = new List<Row>();
        foreach (var l in left)
        {
            var lv = Sv(Get(l, lk));
            // For innerunique this keeps only the first matching right row per left row, unlike
            // KQL, which removes duplicate keys from the left side and keeps every matching right
            // row.
            var found = right.Where(r => lv != null && lv == Sv(Get(r, rk))).Take(kind == "innerunique" ? 1 : int.MaxValue).ToList();
            if (found.Count == 0 && kind == "leftouter") result.Add(l);
            foreach (var r in found)
            {
                var o = (Row)l.DeepClone();
                foreach (var (k, v) in r) { var n = k; for (int x = 1; o.ContainsKey(n); x++) n = k + x; o[n] = v?.DeepClone(); }
                result.Add(o);
            }
        }
        return result;
    }

    static object Get(Row r, string k) => Val(r.TryGetPropertyValue(k, out var v) ? v : r.FirstOrDefault(x => Eq(x.Key, k)).Value);
    static object Val(JsonNode n) => n is not JsonValue v ? n : v.TryGetValue(out bool b) ? (object)b : v.TryGetValue(out long l) ? (object)l : v.TryGetValue(out double d) ? (object)d : Text(v);
    static JsonNode Node(object v) => v switch { null => null, JsonNode n => n.DeepClone(), bool b => JsonValue.Create(b), long l => JsonValue.Create(l), double d => JsonValue.Create(d), _ => JsonValue.Create(v.ToString()) };
    static string Sv(object v) => v switch { null => null, bool b => b ? "true" : "false", double d => d.ToString(CultureInfo.InvariantCulture), JsonNode n => n.ToJsonString(), _ => v.ToString() };
    static bool Truth(object v) => v is true || v is string s && Eq(s, "true");
    static double? Num(object v) => v is long l ? l : v is double d ? d : double.TryParse(v as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : null;
    static int Compare(object a, object b) => Num(a) is double x && Num(b) is double y ? x.CompareTo(y) : string.CompareOrdinal(Sv(a) ?? "", Sv(b) ?? "");
    static object Arith(string o, object a, object b) =>
        a is long x && b is long y ? (object)(o == "+" ? x + y : o == "-" ? x - y : o == "*" ? x * y : y == 0 ? null : x / y) // long / long stays long, as in KQL
        : Num(a) is double p && Num(b) is double q ? (object)(o == "+" ? p + q : o == "-" ? p - q : o == "*" ? p * q : p / q) : null;

    /// <summary>Expression parser: or, and, comparisons, + - * /, literals, column paths (a.b[c]) and a few functions.</summary>
    class P(List<Tok> t)
    {
        int i;
        Tok Peek => i < t.Count ? t[i] : null;
        bool PeekOp(params string[] ops) => Peek is { K: 'o' } p && ops.Contains(p.V);
        public Fn Parse() { var e = Or(); return i < t.Count ? throw new Exception($"Unexpected '{t[i].V}'.") : e; }
        Fn Or() { var l = And(); while (Is(Peek, "or")) { i++; var (a, b) = (l, And()); l = r => Truth(a(r)) || Truth(b(r)); } return l; }
        Fn And() { var l = Cmp(); while (Is(Peek, "and")) { i++; var (a, b) = (l, Cmp()); l = r => Truth(a(r)) && Truth(b(r)); } return l; }
        Fn Cmp()
        {
            var l = Add();
            if (!PeekOp("==", "!=", "=~", "!~", "<", ">", "<=", ">=") && !Is(Peek, "contains")) return l;
            var o = t[i++].V.ToLowerInvariant();
            var rt = Add();
            return r =>
            {
                var (a, b) = (l(r), rt(r));
                var (sa, sb) = (Sv(a) ?? "", Sv(b) ?? "");
                bool num = Num(a) is double && Num(b) is double && (a is not string || b is not string);
                return o switch
                {
                    "==" => num ? Compare(a, b) == 0 : sa == sb, "!=" => !(num ? Compare(a, b) == 0 : sa == sb), "=~" => Eq(sa, sb), "!~" => !Eq(sa, sb),
                    "contains" => sa.Contains(sb, OI),
                    "<" => Compare(a, b) < 0, ">" => Compare(a, b) > 0, "<=" => Compare(a, b) <= 0, _ => Compare(a, b) >= 0
                };
            };
        }
        Fn Add() { var l = Mul(); while (PeekOp("+", "-")) { var (o, a, b) = (t[i++].V, l, Mul()); l = r => Arith(o, a(r), b(r)); } return l; }
        Fn Mul() { var l = Primary(); while (PeekOp("*", "/")) { var (o, a, b) = (t[i++].V, l, Primary()); l = r => Arith(o, a(r), b(r)); } return l; }
        List<Tok> Group(string open, string close)
        {
            int start = ++i, depth = 1;
            for (; depth > 0; i++) if (t[i].K == 'o') depth += t[i].V == open ? 1 : t[i].V == close ? -1 : 0;
            return t.GetRange(start, i - start - 1);
        }
        Fn Primary()
        {
            var x = t[i];
            if (x.K == 's') { i++; return _ => x.V; }
            if (x.K == 'n') { i++; object n = x.V.Contains('.') ? double.Parse(x.V, CultureInfo.InvariantCulture) : long.Parse(x.V); return _ => n; }
            if (x.V == "(") return new P(Group("(", ")")).Parse();
            if (x.V == "-") { i++; var e = Primary(); return r => Arith("-", 0L, e(r)); }
            if (x.K != 'i') throw new Exception($"Unexpected '{x.V}'.");
            i++;
            if (PeekOp("(")) return Func(x.V.ToLowerInvariant(), Split(Group("(", ")"), ",").Where(a => a.Count > 0).Select(a => new P(a).Parse()).ToList());
            if (Is(x, "true") || Is(x, "false")) { var b = Is(x, "true"); return _ => b; }
            var path = new List<Fn>();
            while (PeekOp(".", "["))
                if (t[i].V == ".") { var k = t[i + 1].V; i += 2; path.Add(_ => k); }
                else path.Add(new P(Group("[", "]")).Parse());
            return r => path.Aggregate(Get(r, x.V), (v, p) => v is JsonObject o ? Val(o[Sv(p(r))]) : v is JsonArray a && Num(p(r)) is double d && d < a.Count ? Val(a[(int)d]) : null);
        }
        static Fn Func(string f, List<Fn> a) => f switch
        {
            "iff" or "iif" => r => Truth(a[0](r)) ? a[1](r) : a[2](r),
            "strcat" => r => string.Concat(a.Select(x => Sv(x(r)))),
            "strrep" => r => string.Concat(Enumerable.Repeat(Sv(a[0](r)), Math.Clamp((int)(Num(a[1](r)) ?? 0), 0, 10000))),
            "strlen" => r => (long)(Sv(a[0](r)) ?? "").Length,
            "tolower" => r => Sv(a[0](r))?.ToLowerInvariant() ?? "",
            "tostring" => r => Sv(a[0](r)) ?? "",
            "toint" or "tolong" => r => Num(a[0](r)) is double d ? (long)d : null,
            "isnotempty" => r => !string.IsNullOrEmpty(Sv(a[0](r))),
            _ => throw new Exception($"Function '{f}' is not supported by the stand-in.")
        };
    }
}
