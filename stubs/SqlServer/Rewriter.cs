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
            if (c == '[')
            {
                var sb = new StringBuilder();
                for (i++; i < n; sb.Append(s[i++]))
                    if (s[i] == ']') { if (i + 1 < n && s[i + 1] == ']') i++; else { i++; break; } }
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

    // One batch may hold several statements without separators (EF: INSERT or UPDATE ... then SELECT ... @@ROWCOUNT).
    public static List<List<Tok>> Split(string sql)
    {
        var res = new List<List<Tok>>();
        var cur = new List<Tok>();
        int d = 0;
        foreach (var t in Lex(sql))
        {
            if (t.Is("(")) d++; else if (t.Is(")")) d--;
            if (d == 0 && t.Is(";")) { if (cur.Count > 0) res.Add(cur); cur = new(); continue; }
            if (d == 0 && cur.Count > 0 && t.Is("SELECT")) { res.Add(cur); cur = new(); }
            cur.Add(t);
        }
        if (cur.Count > 0) res.Add(cur);
        return res;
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

    public static Stmt Rewrite(List<Tok> src, long rowCount, long? identity)
    {
        var st = new Stmt();
        var t = new List<Tok>(src);
        for (int i = t.Count - 2; i >= 0; i--)
            if (t[i].K is K.Word or K.Quoted && t[i].S.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 1].Is(".")) t.RemoveRange(i, 2);

        // Functions, innermost first.
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (t[i].K != K.Word || !t[i + 1].Is("(")) continue;
            int c = Close(t, i + 1);
            var a = Args(t, i + 1, c);
            List<Tok> rep = null;
            switch (t[i].S.ToUpperInvariant())
            {
                // A third CONVERT argument is dropped here. SQL Server uses that argument as the
                // style that formats dates and numbers.
                case "CONVERT" when a.Count >= 2: rep = [W("CAST"), O("("), .. a[1], W("AS"), .. a[0], O(")")]; break;
                case "GETDATE": rep = [W("LOCALTIMESTAMP")]; break;
                // SCOPE_IDENTITY() becomes whatever identity the caller passes, or NULL. SQL
                // Server instead returns the last identity inserted in the current scope.
                case "SCOPE_IDENTITY": rep = [new(K.Num, identity?.ToString() ?? "NULL")]; break;
            }
            if (rep != null) { t.RemoveRange(i, c - i + 1); t.InsertRange(i, rep); }
        }

        // SELECT TOP (n) -> LIMIT (n) at the end of that SELECT.
        for (int i = t.Count - 2; i >= 0; i--)
        {
            int j = i + 1;
            if (!t[i].Is("SELECT") || j + 1 >= t.Count || !t[j].Is("TOP")) continue;
            int e = Close(t, j + 1);
            var n = t.GetRange(j + 1, e - j);
            t.RemoveRange(j, e - j + 1);
            int d = 0, k = j;
            for (; k < t.Count; k++)
                if (t[k].Is("(")) d++;
                else if (t[k].Is(")") && d-- == 0) break;
            t.InsertRange(k, [W("LIMIT"), .. n]);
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
                o = "\"" + x.S.ToLowerInvariant() + "\"";
            }
            else if (x.K == K.Param)
            {
                if (!pm.TryGetValue(x.S, out var p)) { st.Params.Add(x.S); pm[x.S] = p = st.Params.Count; }
                o = "$" + p;
            }
            else if (x.K == K.Var)
                o = rowCount.ToString();
            else if (x.K == K.Word)
            {
                st.Names.TryAdd(x.S.ToLowerInvariant(), x.S);
                o = x.S.ToLowerInvariant();
                switch (o)
                {
                    case "insert": if (nx?.Is("INTO") != true) o += " into"; break;
                    case "delete": if (i == 0) o += " from"; break;
                    case "like": o = "ilike"; break;
                    case "identity": i = Close(t, i + 1); o = "generated by default as identity"; break;
                    case "nvarchar": if (t[i + 2].Is("MAX")) { i += 3; o = "text"; } else o = "varchar"; break;
                    case "rowversion": o = "bytea"; if (create) st.RvCol = t[i - 1].S.ToLowerInvariant(); break;
                    case "bit": o = "boolean"; break;
                    case "datetime": o = "timestamp"; break;
                }
            }
            if (sb.Length > 0 && o != "." && last != ".") sb.Append(' ');
            sb.Append(last = o);
        }
        st.Sql = sb.ToString();
        return st;
    }
}
