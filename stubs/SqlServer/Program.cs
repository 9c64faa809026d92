// Stand-in for SQL Server: a small TDS server on 127.0.0.1:1433 that hands each statement to PostgreSQL.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

// SQL Server stores and runs T-SQL itself, but this program keeps the data in PostgreSQL. It reads
// the connection string from the PG environment variable when that is set, and installs its helper
// sequence, functions and operators there before serving clients.
var ds = NpgsqlDataSource.Create(Environment.GetEnvironmentVariable("PG") ?? "Host=127.0.0.1;Username=tortevan;Password=tortevan;Database=tortevan");
using (var c = ds.OpenConnection())
{
    var s = new Session(c);
    s.Exec(Session.Setup);
    if (args.Length > 0 && (long)new NpgsqlCommand("select count(*) from pg_tables where schemaname = 'public'", c).ExecuteScalar() == 0)
    {
        s.Exec("begin");
        foreach (var f in args)
            foreach (var b in System.Text.RegularExpressions.Regex.Split(File.ReadAllText(f), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                if (!s.Run(b, null, new BinaryWriter(new MemoryStream()), false)) { Console.Error.WriteLine("failed in " + f); return 1; }
        s.Exec("commit");
    }
}
var l = new TcpListener(IPAddress.Loopback, 1433);
l.Start();
Console.WriteLine("listening");
while (true)
{
    var cl = l.AcceptTcpClient();
    new Thread(() => Tds.Serve(cl, ds)) { IsBackground = true }.Start();
}

static class Tds
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public static void Serve(TcpClient cl, NpgsqlDataSource ds)
    {
        NpgsqlConnection pg = null;
        Session s = null;
        int psize = 4096;
        try
        {
            using var ns = cl.GetStream();
            while (true)
            {
                var (type, status, m) = Read(ns);
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                if ((status & 0x18) != 0) s?.Reset();
                switch (type)
                {
                    // Pre-login gets one fixed reply whatever options the client sends, whereas
                    // SQL Server answers according to them, for example on encryption.
                    case 0x12:
                        w.Write([0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF,
                            11, 0, 0x0B, 0xB8, 0, 0, 2, 0, 0, 0, 0, 0, 0]);
                        break;
                    // Any login succeeds without the user name or password being checked, and the
                    // database is always reported as tortevan. SQL Server authenticates the login
                    // and opens the database the client asked for.
                    case 0x10:
                        psize = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767);
                        pg = ds.OpenConnection();
                        s = new Session(pg);
                        Env(w, 1, "tortevan", "master");
                        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                        Env(w, 2, "us_english", "");
                        var prog = "Microsoft SQL Server";
                        w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * prog.Length)); w.Write([1, 0x74, 0, 0, 4]); w.BV(prog); w.Write([11, 0, 0x0B, 0xB8]);
                        Env(w, 4, psize.ToString(), psize.ToString());
                        Done(w, 0xFD, 0, 0, -1);
                        break;
                    case 0x01:
                        s.Run(Encoding.Unicode.GetString(m, Skip(m), m.Length - Skip(m)), null, w, false);
                        break;
                    case 0x03:
                        Rpc(m, s, w);
                        break;
                    // Only the begin, commit and rollback requests handled in Session.Tran are
                    // served; any other transaction-manager request that SQL Server supports gets
                    // an error here.
                    case 0x0E:
                        int req = BitConverter.ToUInt16(m, Skip(m));
                        long old = s.Desc;
                        try { s.Tran(req); }
                        catch (Exception e) { Session.Error(w, e); Done(w, 0xFD, 2, 0, -1); break; }
                        w.Write((byte)0xE3); w.Write((ushort)11);
                        if (req == 5) { w.Write([8, 8]); w.Write(s.Desc); w.Write((byte)0); }
                        else { w.Write([(byte)(req == 7 ? 9 : 10), 0, 8]); w.Write(old); }
                        Done(w, 0xFD, 0, 0, -1);
                        break;
                    default:
                        throw new IOException("unknown packet type " + type);
                }
                Send(ns, 4, ms.ToArray(), psize);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            try { s?.Reset(); } catch (Exception) { }
            pg?.Dispose();
            cl.Dispose();
        }
    }

    static (int, int, byte[]) Read(NetworkStream ns)
    {
        var body = new MemoryStream();
        var h = new byte[8];
        int type = -1, first = 0;
        do
        {
            ns.ReadExactly(h);
            if (type < 0) { type = h[0]; first = h[1]; }
            var p = new byte[(h[2] << 8 | h[3]) - 8];
            ns.ReadExactly(p);
            body.Write(p);
        } while ((h[1] & 1) == 0);
        return (type, first, body.ToArray());
    }

    static void Send(NetworkStream ns, byte type, byte[] data, int psize)
    {
        int off = 0, id = 1;
        do
        {
            int n = Math.Min(psize - 8, data.Length - off);
            bool last = off + n >= data.Length;
            var pk = new byte[n + 8];
            pk[0] = type; pk[1] = (byte)(last ? 1 : 0); pk[2] = (byte)((n + 8) >> 8); pk[3] = (byte)(n + 8); pk[5] = 0x34; pk[6] = (byte)id++;
            Array.Copy(data, off, pk, 8, n);
            ns.Write(pk);
            off += n;
        } while (off < data.Length);
    }

    static int Skip(byte[] m) => BitConverter.ToInt32(m, 0);

    public static void BV(this BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    static void Env(BinaryWriter w, byte type, string nv, string ov)
    {
        w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (nv.Length + ov.Length))); w.Write(type); w.BV(nv); w.BV(ov);
    }

    public static void Done(BinaryWriter w, byte tok, ushort status, ushort cmd, long count)
    {
        w.Write(tok); w.Write((ushort)(status | (count >= 0 ? 0x10 : 0))); w.Write(cmd); w.Write(Math.Max(count, 0));
    }

    /// <summary>
    /// Every RPC is run as sp_executesql, whatever procedure it names. The first parameter is the
    /// statement text, the second (the parameter declarations) is skipped, and the rest are bound
    /// by name, ignoring case.
    /// </summary>
    static void Rpc(byte[] m, Session s, BinaryWriter w)
    {
        // The procedure is named by its id (0xFFFF, then 10: sp_executesql), then two option bytes.
        int p = Skip(m) + 6;
        var vals = new List<(string, object, NpgsqlDbType)>();
        while (p < m.Length && m[p] != 0xFF && m[p] != 0x80)
        {
            int n = m[p++];
            var name = Encoding.Unicode.GetString(m, p, n * 2);
            p += n * 2 + 1;
            var (v, t) = Val(m, ref p);
            vals.Add((name, v, t));
        }
        var ps = new Dictionary<string, (object, NpgsqlDbType)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, v, t) in vals.Skip(2)) ps[name] = (v, t);
        if (s.Run((string)vals[0].Item2, ps, w, true)) { w.Write((byte)0x79); w.Write(0); Done(w, 0xFE, 0, 0, -1); }
        else Done(w, 0xFE, 2, 0, -1);
    }

    /// <summary>
    /// Only the parameter types in these cases are read. SQL Server accepts all of its types, while
    /// any other type here throws, and Serve then logs the error and closes the connection.
    /// </summary>
    static (object, NpgsqlDbType) Val(byte[] m, ref int p)
    {
        byte ty = m[p++];
        int ml, l;
        switch (ty)
        {
            case 0x26: case 0x68: case 0x6F:
                ml = m[p++]; l = m[p++];
                var t = ty switch { 0x68 => NpgsqlDbType.Boolean, 0x6F => NpgsqlDbType.Timestamp, _ => ml == 8 ? NpgsqlDbType.Bigint : ml == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint };
                object v = DBNull.Value;
                if (l > 0)
                    v = ty switch
                    {
                        0x68 => m[p] != 0,
                        0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, p)).AddTicks((long)Math.Round(BitConverter.ToUInt32(m, p + 4) * 100000m / 3m)),
                        _ => l == 8 ? BitConverter.ToInt64(m, p) : l == 4 ? (object)BitConverter.ToInt32(m, p) : l == 2 ? BitConverter.ToInt16(m, p) : (short)m[p]
                    };
                p += l;
                return (v, t);
            case 0x6C:
                p++; p++; int sc = m[p++]; l = m[p++];
                if (l == 0) return (DBNull.Value, NpgsqlDbType.Numeric);
                var big = new BigInteger(m.AsSpan(p + 1, l - 1), true);
                var d = (decimal)big / (decimal)BigInteger.Pow(10, sc);
                var dv = m[p] == 0 ? -d : d;
                p += l;
                return (dv, NpgsqlDbType.Numeric);
            case 0x2A:
                sc = m[p++]; l = m[p++];
                if (l == 0) return (DBNull.Value, NpgsqlDbType.Timestamp);
                long tm = 0;
                for (int i = l - 4; i >= 0; i--) tm = tm * 256 + m[p + i];
                int days = m[p + l - 3] | m[p + l - 2] << 8 | m[p + l - 1] << 16;
                p += l;
                return (DateTime.MinValue.AddDays(days).AddTicks(tm * (long)Math.Pow(10, 7 - sc)), NpgsqlDbType.Timestamp);
            case 0xE7: case 0xAD:
                ml = BitConverter.ToUInt16(m, p); p += 2;
                bool bin = ty == 0xAD;
                if (!bin) p += 5;
                byte[] raw = null;
                if (ml == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(m, p); p += 8;
                    if (total != ulong.MaxValue)
                    {
                        var acc = new MemoryStream();
                        for (int cl; (cl = BitConverter.ToInt32(m, p)) != 0; p += 4 + cl) acc.Write(m, p + 4, cl);
                        p += 4;
                        raw = acc.ToArray();
                    }
                }
                else
                {
                    l = BitConverter.ToUInt16(m, p); p += 2;
                    if (l != 0xFFFF) { raw = m[p..(p + l)]; p += l; }
                }
                return bin ? (raw ?? (object)DBNull.Value, NpgsqlDbType.Bytea)
                    : (raw == null ? DBNull.Value : Encoding.Unicode.GetString(raw), NpgsqlDbType.Text);
        }
        throw new NotSupportedException("parameter type 0x" + ty.ToString("X2"));
    }

    public static int Result(BinaryWriter w, NpgsqlDataReader rd, Stmt st)
    {
        int n = rd.FieldCount;
        var schema = rd.GetColumnSchema();
        var rows = new List<object[]>();
        while (rd.Read()) { var r = new object[n]; rd.GetValues(r); rows.Add(r); }
        var kind = new char[n];
        var scale = new byte[n];
        w.Write((byte)0x81); w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            // Counts come back from PostgreSQL as bigint and are sent as int.
            var ft = rd.GetFieldType(i);
            // Each column is described from the .NET type PostgreSQL returns, with one fixed wire
            // type per kind. Decimals are sent at precision 38 with the column's scale, or else
            // the largest scale among the rows. SQL Server describes each column by its declared
            // type and size.
            kind[i] = ft == typeof(int) || ft == typeof(long) ? 'i' : ft == typeof(bool) ? 'b' : ft == typeof(decimal) ? 'd'
                : ft == typeof(DateTime) ? 't' : ft == typeof(byte[]) ? 'x' : 's';
            if (kind[i] == 'd')
                scale[i] = (byte)Math.Min(38, schema[i].NumericScale is int k and >= 0 and < 1000 ? k
                    : rows.Select(r => r[i]).OfType<decimal>().Select(v => (int)v.Scale).DefaultIfEmpty(0).Max());
            w.Write(0); w.Write((ushort)1);
            switch (kind[i])
            {
                case 'i': w.Write([0x26, 4]); break;
                case 'b': w.Write([0x68, 1]); break;
                case 'd': w.Write([0x6C, 17, 38, scale[i]]); break;
                case 't': w.Write([0x2A, 7]); break;
                case 'x': w.Write((byte)0xA5); w.Write((ushort)8000); break;
                default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
            }
            w.BV(st.Names[rd.GetName(i)]);
        }
        foreach (var r in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = r[i];
                bool nul = v is DBNull;
                switch (kind[i])
                {
                    case 'i': w.Write((byte)(nul ? 0 : 4)); if (!nul) w.Write(Convert.ToInt32(v)); break;
                    case 'b': w.Write((byte)(nul ? 0 : 1)); if (!nul) w.Write((bool)v); break;
                    case 'd':
                        w.Write((byte)(nul ? 0 : 17));
                        if (nul) break;
                        var dv = (decimal)v;
                        var bits = decimal.GetBits(dv);
                        var mag = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                        int sc = dv.Scale;
                        mag = scale[i] >= sc ? mag * BigInteger.Pow(10, scale[i] - sc) : mag / BigInteger.Pow(10, sc - scale[i]);
                        var bytes = new byte[16];
                        mag.TryWriteBytes(bytes, out _, true);
                        w.Write((byte)(dv < 0 ? 0 : 1)); w.Write(bytes);
                        break;
                    case 't':
                        w.Write((byte)(nul ? 0 : 8));
                        if (nul) break;
                        var dt = (DateTime)v;
                        long tk = dt.TimeOfDay.Ticks;
                        int days = (int)(dt.Date.Ticks / TimeSpan.TicksPerDay);
                        w.Write(BitConverter.GetBytes(tk), 0, 5); w.Write(BitConverter.GetBytes(days), 0, 3);
                        break;
                    case 'x':
                        if (nul) { w.Write((ushort)0xFFFF); break; }
                        w.Write((ushort)((byte[])v).Length); w.Write((byte[])v);
                        break;
                    default:
                        var sb = nul ? null : Encoding.Unicode.GetBytes(v.ToString());
                        w.Write((ushort)(nul ? 0xFFFF : sb.Length)); if (!nul) w.Write(sb);
                        break;
                }
            }
        }
        return rows.Count;
    }
}

class Session(NpgsqlConnection pg)
{
    public const string Setup = """
        create sequence if not exists tds_rv;
        create or replace function tds_rv() returns trigger language plpgsql as $$begin NEW := jsonb_populate_record(NEW, jsonb_build_object(TG_ARGV[0], int8send(nextval('tds_rv')))); return NEW; end$$;
        create or replace function tds_bi(boolean, int) returns boolean language sql immutable as 'select $1 = ($2 <> 0)';
        create or replace function tds_ib(int, boolean) returns boolean language sql immutable as 'select ($1 <> 0) = $2';
        create or replace function serverproperty(text) returns text language sql immutable as $$select case lower($1) when 'engineedition' then '3' end$$;
        do $$begin
          if not exists (select 1 from pg_operator where oprname = '+' and oprleft = 'text'::regtype and oprright = 'text'::regtype) then
            create operator + (leftarg = text, rightarg = text, function = textcat);
            create operator = (leftarg = boolean, rightarg = int, function = tds_bi);
            create operator = (leftarg = int, rightarg = boolean, function = tds_ib);
          end if;
        end$$;
        """;

    static readonly ConcurrentDictionary<string, string> IdCols = new();
    static long descs;
    long rowCount;
    long? identity;
    bool inTx;
    public long Desc;

    public void Exec(string sql) { using var c = new NpgsqlCommand(sql, pg); c.ExecuteNonQuery(); }

    public void Reset() { if (inTx) { inTx = false; Exec("rollback"); } }

    public void Tran(int req)
    {
        if (req == 5) { if (!inTx) Exec("begin"); inTx = true; Desc = Interlocked.Increment(ref descs); return; }
        if (req != 7 && req != 8) throw new NotSupportedException("transaction request " + req);
        if (inTx) { inTx = false; Exec(req == 7 ? "commit" : "rollback"); }
    }

    string IdCol(string table)
    {
        if (IdCols.TryGetValue(table, out var c)) return c;
        using var cmd = new NpgsqlCommand("select attname::text from pg_attribute where attrelid = to_regclass($1) and attidentity <> ''", pg);
        cmd.Parameters.Add(new() { Value = "\"" + table + "\"" });
        c = cmd.ExecuteScalar() as string;
        if (c != null) IdCols[table] = c;
        return c;
    }

    public static void Error(BinaryWriter w, Exception e)
    {
        var msg = e is PostgresException pe ? pe.MessageText : e.Message;
        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        b.Write(50000); b.Write((byte)1); b.Write((byte)16);
        b.Write((ushort)msg.Length); b.Write(Encoding.Unicode.GetBytes(msg));
        b.BV("tortevan"); b.BV(""); b.Write(1);
        w.Write((byte)0xAA); w.Write((ushort)body.Length); w.Write(body.ToArray());
    }

    /// <summary>
    /// The first failing statement ends the batch, after rolling back to the savepoint so that an
    /// open transaction stays usable. SQL Server instead goes on to the next statement after
    /// statement-level errors, such as a constraint violation, when XACT_ABORT is off.
    /// </summary>
    public bool Run(string sql, Dictionary<string, (object, NpgsqlDbType)> ps, BinaryWriter w, bool rpc)
    {
        byte tok = rpc ? (byte)0xFF : (byte)0xFD;
        foreach (var toks in Rewriter.Split(sql))
        {
            Stmt st = null;
            bool sp = false;
            try
            {
                st = Rewriter.Rewrite(toks, rowCount, identity);
                var text = st.Sql;
                var idc = st.InsertTable != null ? IdCol(st.InsertTable) : null;
                if (idc != null) text += " returning \"" + idc + "\"";
                using var cmd = new NpgsqlCommand(text, pg);
                foreach (var p in st.Params)
                {
                    if (ps == null || !ps.TryGetValue(p, out var v)) throw new Exception("Must declare the scalar variable \"" + p + "\".");
                    cmd.Parameters.Add(new NpgsqlParameter { Value = v.Item1, NpgsqlDbType = v.Item2 });
                }
                if (inTx) { Exec("savepoint tds"); sp = true; }
                using (var rd = cmd.ExecuteReader())
                {
                    if (idc != null) for (identity = null; rd.Read();) identity = Convert.ToInt64(rd.GetValue(0));
                    int rows = rd.FieldCount > 0 && idc == null ? Tds.Result(w, rd, st) : -1;
                    rd.Close();
                    rowCount = rows >= 0 ? rows : Math.Max(rd.RecordsAffected, 0);
                    Tds.Done(w, tok, 1, st.Cmd, st.Cmd != 0 ? rowCount : -1);
                }
                // SQL Server fills a rowversion column itself. Here a trigger is added after the
                // statement so that each insert and update of st.RvTable writes the next value of
                // the one shared sequence, as 8 bytes, into st.RvCol.
                if (st.RvCol != null)
                    Exec($"create trigger \"tds_rv_{st.RvTable}\" before insert or update on \"{st.RvTable}\" for each row execute function tds_rv('{st.RvCol}')");
            }
            catch (Exception e) when (e is not IOException)
            {
                Console.Error.WriteLine($"error: {(e as PostgresException)?.MessageText ?? e.ToString()}\n  T-SQL: {sql.Trim()}\n  PostgreSQL: {st?.Sql}");
                if (sp) Exec("rollback to savepoint tds");
                rowCount = 0;
                Error(w, e);
                if (!rpc) Tds.Done(w, tok, 2, 0, -1);
                return false;
            }
        }
        if (!rpc) Tds.Done(w, 0xFD, 0, 0, -1);
        return true;
    }
}
