// Stand-in for SQL Server: rewrites the T-SQL that the app sends into PostgreSQL (names folded to lower case).
using System.Text;

enum K { Word, Quoted, Str, Num, Param, Var, Op }

record Tok(K K, string S)
{
    public bool Is(string w) => K is K.Word or K.Op && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
}

class Stmt
{
    public string Sql, InsertTable, RvTable, RvCol;
    public List<string> Params = new();
    public Dictionary<string, string> Names = new();
    public bool Skip;
    public byte Cmd;
}

static class Rewriter
{
    static Tok W(string s) => new(K.Word, s);
    static Tok O(string s) => new(K.Op, s);

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            int st = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            if (c is '[' or '"')
            {
                char q = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                for (i++; i < n; sb.Append(s[i++]))
                    if (s[i] == q) { if (i + 1 < n && s[i + 1] == q) i++; else { i++; break; } }
                r.Add(new(K.Quoted, sb.ToString()));
            }
            else if (c == '\'' || (c is 'N' or 'n' && i + 1 < n && s[i + 1] == '\''))
            {
                if (c != '\'') i++;
                int b = i++;
                while (i < n) { if (s[i++] == '\'') { if (i < n && s[i] == '\'') i++; else break; } }
                r.Add(new(K.Str, s[b..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                r.Add(new(K.Num, s[st..i]));
            }
            else if (c is '@' or '_' or '#' || char.IsLetter(c))
            {
                i++;
                if (c == '@' && i < n && s[i] == '@') i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#')) i++;
                var w = s[st..i];
                r.Add(new(w.StartsWith("@@") ? K.Var : c == '@' ? K.Param : K.Word, w));
            }
            else if (i + 1 < n && "<>=!".Contains(c) && "<>=".Contains(s[i + 1])) { r.Add(O(s.Substring(i, 2))); i += 2; }
            else { r.Add(O(c.ToString())); i++; }
        }
        return r;
    }

    // One batch may hold several statements without separators (EF: INSERT ... then SELECT ... @@ROWCOUNT).
    public static List<List<Tok>> Split(string sql)
    {
        var res = new List<List<Tok>>();
        var cur = new List<Tok>();
        int d = 0;
        foreach (var t in Lex(sql))
        {
            if (t.Is("(")) d++; else if (t.Is(")")) d--;
            if (d == 0 && t.Is(";")) { if (cur.Count > 0) res.Add(cur); cur = new(); continue; }
            if (d == 0 && cur.Count > 0 && t.K == K.Word && StartsNew(cur, t)) { res.Add(cur); cur = new(); }
            cur.Add(t);
        }
        if (cur.Count > 0) res.Add(cur);
        return res;
    }

    static bool StartsNew(List<Tok> cur, Tok t)
    {
        Tok p = cur[^1], f = cur[0];
        if (p.Is("ON")) return false;
        switch (t.S.ToUpperInvariant())
        {
            case "SELECT":
                return !(p.Is("UNION") || p.Is("ALL") || p.Is("EXCEPT") || p.Is("INTERSECT") || p.Is("AS") || f.Is("CREATE") || f.Is("WITH")
                    || (f.Is("INSERT") && !cur.Exists(x => x.Is("VALUES"))));
            case "INSERT": case "UPDATE": case "DELETE": case "DECLARE": case "CREATE": case "DROP": case "ALTER": case "IF": case "EXEC": case "PRINT":
                return !f.Is("ALTER");
            case "SET":
                return !(f.Is("UPDATE") || f.Is("ALTER") || f.Is("CREATE"));
        }
        return false;
    }

    static int Close(List<Tok> t, int open)
    {
        int d = 0;
        for (int i = open; i < t.Count; i++)
            if (t[i].Is("(")) d++;
            else if (t[i].Is(")") && --d == 0) return i;
        return t.Count - 1;
    }

    static List<List<Tok>> Args(List<Tok> t, int open, int close)
    {
        var r = new List<List<Tok>> { new() };
        int d = 0;
        for (int i = open + 1; i < close; i++)
        {
            if (t[i].Is("(")) d++; else if (t[i].Is(")")) d--;
            if (d == 0 && t[i].Is(",")) r.Add(new()); else r[^1].Add(t[i]);
        }
        return r;
    }

    static string Lit(long? v) => v?.ToString() ?? "NULL";

    public static Stmt Rewrite(List<Tok> src, long rowCount, long? identity)
    {
        var st = new Stmt();
        var t = new List<Tok>(src);
        for (int i = t.Count - 2; i >= 0; i--)
            if (t[i].K is K.Word or K.Quoted && t[i].S.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 1].Is(".")) t.RemoveRange(i, 2);
        if (t.Count == 0 || t[0].Is("SET") || t[0].Is("USE") || t[0].Is("PRINT")) { st.Skip = true; return st; }

        // Functions, innermost first.
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (t[i].K != K.Word || !t[i + 1].Is("(")) continue;
            int c = Close(t, i + 1);
            var a = Args(t, i + 1, c);
            List<Tok> rep = null;
            switch (t[i].S.ToUpperInvariant())
            {
                case "CONVERT" when a.Count >= 2: rep = [W("CAST"), O("("), .. a[1], W("AS"), .. a[0], O(")")]; break;
                case "CHARINDEX" when a.Count >= 2: rep = [W("STRPOS"), O("("), .. a[1], O(","), .. a[0], O(")")]; break;
                case "DATEPART" when a.Count == 2: rep = [W("CAST"), O("("), W("DATE_PART"), O("("), new(K.Str, "'" + a[0][0].S + "'"), O(","), .. a[1], O(")"), W("AS"), W("INT"), O(")")]; break;
                case "GETDATE": case "SYSDATETIME": rep = [W("LOCALTIMESTAMP")]; break;
                case "SCOPE_IDENTITY": rep = [new(K.Num, Lit(identity))]; break;
                case "ISNULL": t[i] = W("COALESCE"); break;
                case "LEN": t[i] = W("LENGTH"); break;
            }
            if (rep != null) { t.RemoveRange(i, c - i + 1); t.InsertRange(i, rep); }
        }

        // SELECT TOP (n) -> LIMIT n at the end of that SELECT.
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (!t[i].Is("SELECT")) continue;
            int j = i + 1;
            if (t[j].Is("DISTINCT")) j++;
            if (j + 1 >= t.Count || !t[j].Is("TOP")) continue;
            int e = t[j + 1].Is("(") ? Close(t, j + 1) : j + 1;
            var n = t.GetRange(j + 1, e - j);
            t.RemoveRange(j, e - j + 1);
            int d = 0, k = j;
            for (; k < t.Count; k++)
                if (t[k].Is("(")) d++;
                else if (t[k].Is(")") && d-- == 0) break;
            t.InsertRange(k, [W("LIMIT"), .. n]);
        }

        // OUTER/CROSS APPLY -> LATERAL joins.
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (!t[i + 1].Is("APPLY") || !(t[i].Is("OUTER") || t[i].Is("CROSS"))) continue;
            bool outer = t[i].Is("OUTER");
            t.RemoveRange(i, 2);
            t.InsertRange(i, [W(outer ? "LEFT" : "CROSS"), W("JOIN"), W("LATERAL")]);
            if (outer && i + 3 < t.Count && t[i + 3].Is("("))
            {
                int a = Close(t, i + 3) + 1;
                if (a < t.Count && t[a].Is("AS")) a++;
                t.InsertRange(Math.Min(a + 1, t.Count), [W("ON"), W("TRUE")]);
            }
        }

        bool create = t.Count > 2 && t[0].Is("CREATE") && t[1].Is("TABLE");
        if (create) st.RvTable = t[2].S.ToLowerInvariant();
        if (t[0].Is("INSERT")) st.InsertTable = t[t[1].Is("INTO") ? 2 : 1].S.ToLowerInvariant();
        st.Cmd = t[0].S.ToUpperInvariant() switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };

        var sb = new StringBuilder();
        var pm = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string last = "";
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            var nx = i + 1 < t.Count ? t[i + 1] : null;
            string o = x.S;
            if (x.K == K.Quoted)
            {
                st.Names[x.S.ToLowerInvariant()] = x.S;
                o = "\"" + x.S.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
            }
            else if (x.K == K.Param)
            {
                if (!pm.TryGetValue(x.S, out var p)) { st.Params.Add(x.S); pm[x.S] = p = st.Params.Count; }
                o = "$" + p;
            }
            else if (x.K == K.Var)
                o = x.S.ToUpperInvariant() switch { "@@ROWCOUNT" => rowCount.ToString(), "@@IDENTITY" => Lit(identity), _ => "NULL" };
            else if (x.K == K.Word)
            {
                st.Names.TryAdd(x.S.ToLowerInvariant(), x.S);
                o = x.S.ToLowerInvariant();
                switch (o)
                {
                    case "insert": if (nx?.Is("INTO") != true) o += " into"; break;
                    case "delete": if (i == 0 && nx?.Is("FROM") != true) o += " from"; break;
                    case "like": o = "ilike"; break;
                    case "clustered": case "nonclustered": o = ""; break;
                    case "identity": if (nx?.Is("(") == true) i = Close(t, i + 1); o = "generated by default as identity"; break;
                    case "nvarchar": case "varchar": case "nchar":
                        if (nx?.Is("(") == true && t[i + 2].Is("MAX")) { i += 3; o = "text"; } else if (o == "nvarchar") o = "varchar"; else if (o == "nchar") o = "char"; break;
                    case "ntext": o = "text"; break;
                    case "varbinary": case "binary": case "image": if (nx?.Is("(") == true) i = Close(t, i + 1); o = "bytea"; break;
                    case "rowversion": o = "bytea"; if (create) st.RvCol = t[i - 1].S.ToLowerInvariant(); break;
                    case "bit": o = "boolean"; break;
                    case "datetime": case "datetime2": case "smalldatetime": if (nx?.Is("(") == true) i = Close(t, i + 1); o = "timestamp"; break;
                    case "tinyint": o = "smallint"; break;
                    case "uniqueidentifier": o = "uuid"; break;
                    case "money": o = "numeric(19,4)"; break;
                }
            }
            if (o.Length == 0) continue;
            if (sb.Length > 0 && o != "." && last != ".") sb.Append(' ');
            sb.Append(last = o);
        }
        st.Sql = sb.ToString();
        return st;
    }
}
