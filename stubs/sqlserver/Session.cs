// Stands in for Microsoft SQL Server: runs T-SQL for one connection. Control flow, variables and
// procedures are interpreted here; each query or DML statement is translated (Tr) and run on the
// connection's PostgreSQL database; results and row counts go to Out as TDS tokens.
using System.Collections.Concurrent;
using Npgsql;

class Var { public string Type; public object Val; }

class Scope
{
    public Dictionary<string, Var> V = new(StringComparer.OrdinalIgnoreCase);
    public object Ident;   // SCOPE_IDENTITY()
    public bool InProc;    // statements end with DONEINPROC
}

class Session
{
    public NpgsqlConnection C;
    public Out O;
    public bool NoCount;
    public Sub Notify;     // the request's query notification header
    static readonly ConcurrentDictionary<string, List<Stmt>> Bodies = new();

    public Session(string db) { C = Store.Open(db); }

    public void Batch(string sql, Scope sc)
    {
        if (Broker.Batch(this, sql, sc)) return;
        foreach (var s in Parser.Parse(sql))
            if (!Run(s, sc)) break;
    }

    // false after RETURN
    bool Run(Stmt s, Scope sc)
    {
        switch (s.K)
        {
            case "BLOCK":
                return s.L.All(x => Run(x, sc));
            case "IF":
                return Query("SELECT (" + Translate(s.T, sc) + ")").Rows[0][0] is true ? Run(s.A, sc) : s.B == null || Run(s.B, sc);
            case "DECLARE":
                foreach (var (name, type, e) in s.V)
                {
                    Types.Pg(type, false);
                    sc.V[name] = new Var { Type = type, Val = e == null ? null : Types.Coerce(Eval(e, sc), type) };
                }
                break;
            case "SET":
                var v = Get(sc, s.N);
                v.Val = Types.Coerce(Eval(s.T, sc), v.Type);
                break;
            case "OPT":
                // Of the option statements only NOCOUNT takes effect; others, such as SET
                // XACT_ABORT ON or SET ANSI_NULLS OFF, are accepted and ignored here, while SQL
                // Server applies them.
                if (s.T.Count > 2 && s.T[1].Is("NOCOUNT")) NoCount = s.T[2].Is("ON");
                break;
            case "SQL":
                Sql(s.T, sc);
                break;
            case "SELVAR":
                SelectVars(s.T, sc);
                break;
            case "EXEC":
                Exec(s.N, s.V.Select(a => (a.Name, a.Expr.Count == 1 && a.Expr[0].Is("DEFAULT") ? null : Eval(a.Expr, sc), a.Expr.Count == 1 && a.Expr[0].Is("DEFAULT"))).ToList(), sc);
                break;
            case "EXECSTR":
                Batch(Convert.ToString(Eval(s.T, sc)), new Scope { InProc = sc.InProc });
                break;
            case "PROC":
                Parser.Parse(s.V[0].Type);
                // A second CREATE PROCEDURE with a name already in sys.procs replaces the stored
                // one here; SQL Server refuses it with error 2714 unless the procedure is altered
                // instead.
                Query("INSERT INTO sys.procs VALUES (" + Tr.Quote(s.N) + ", " + Tr.Quote(s.V[0].Name) + ", " + Tr.Quote(s.V[0].Type) +
                      ") ON CONFLICT (name) DO UPDATE SET params = excluded.params, body = excluded.body");
                break;
            case "RETURN":
                return false;
        }
        return true;
    }

    static Var Get(Scope sc, string name) =>
        sc.V.TryGetValue(name, out var v) ? v : throw new Err(137, "Must declare the scalar variable \"" + name + "\".");

    string Literal(Tok x, Scope sc)
    {
        if (x.S == "@@SCOPE_IDENTITY") return Types.Literal(sc.Ident, "numeric(38,0)");
        var v = Get(sc, x.S);
        return Types.Literal(v.Val, v.Type);
    }

    string Translate(List<Tok> t, Scope sc, int a = 0, int b = -1, bool ddl = false) =>
        new Tr(t, x => Literal(x, sc)) { Ddl = ddl }.Range(a, b < 0 ? t.Count : b);

    object Eval(List<Tok> e, Scope sc)
    {
        if (e.Count == 1 && e[0].K == K.Str) return e[0].S;
        if (e.Count == 1 && e[0].K == K.Var) return Get(sc, e[0].S).Val;
        var r = Query("SELECT " + Translate(e, sc));
        return r.Rows.Count > 0 ? r.Rows[0][0] : null;
    }

    record Result(string[] Names, string[] Types, List<object[]> Rows, int Affected);

    Result Query(string sql)
    {
        try
        {
            using var cmd = new NpgsqlCommand(sql, C);
            using var r = cmd.ExecuteReader();
            var names = new string[r.FieldCount];
            var types = new string[r.FieldCount];
            for (int i = 0; i < names.Length; i++) { names[i] = r.GetName(i); types[i] = r.GetDataTypeName(i); }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[names.Length];
                for (int i = 0; i < row.Length; i++)
                    row[i] = r.IsDBNull(i) ? null : r.GetValue(i) switch { DateOnly d => d.ToDateTime(TimeOnly.MinValue), TimeOnly t => t.ToTimeSpan(), var v => v };
                rows.Add(row);
            }
            r.Close();
            return new Result(names, types, rows, r.RecordsAffected);
        }
        catch (PostgresException e)
        {
            Console.Error.WriteLine(e.SqlState + " " + e.MessageText + "\n  in: " + sql);
            string q = e.MessageText.Split('"').ElementAtOrDefault(1);
            throw e.SqlState switch
            {
                "42P01" => new Err(208, "Invalid object name '" + q + "'."),
                "42703" => new Err(207, "Invalid column name '" + q + "'."),
                "23505" => new Err(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint '" + e.ConstraintName + "'. Cannot insert duplicate key in object 'dbo." + e.TableName + "'."),
                "23502" => new Err(515, "Cannot insert the value NULL into column '" + e.ColumnName + "', table '" + e.TableName + "'; column does not allow nulls."),
                "22P02" or "22007" or "22008" => new Err(245, "Conversion failed: " + e.MessageText),
                "22012" => new Err(8134, "Divide by zero error encountered."),
                _ => new Err(50000, e.MessageText)
            };
        }
    }

    // SELECT, INSERT (filling a missing column list, keeping SCOPE_IDENTITY), UPDATE, DELETE t WHERE,
    // CREATE/ALTER TABLE, and other statements as they are.
    void Sql(List<Tok> t, Scope sc)
    {
        string u = t[0].U, sql, table = null, identity = null;
        string[] names = null;
        int cmd = u switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        if (u == "SELECT")
        {
            Tr.Items(t, 0, out int end);
            if (end < t.Count && t[end].Is("INTO")) cmd = 0xC3; else names = Tr.Names(t);
            sql = Translate(t, sc);
        }
        else if ((u == "CREATE" || u == "ALTER") && t[1].Is("TABLE")) { Table(t, sc); return; }
        else if (u == "INSERT")
        {
            int j = t[1].Is("INTO") ? 2 : 1;
            table = Name(t, ref j);
            var cols = Query("SELECT attname::text, attidentity <> '' FROM pg_attribute WHERE attrelid = to_regclass(" + Tr.Quote(table) +
                             ") AND attnum > 0 AND NOT attisdropped ORDER BY attnum").Rows;
            if (cols.Count == 0) throw new Err(208, "Invalid object name '" + table + "'.");
            string list = j < t.Count && t[j].Is("(") && !t[j + 1].Is("SELECT") ? "" : "(" + string.Join(", ", cols.Where(c => !(bool)c[1]).Select(c => Tr.Ident((string)c[0]))) + ") ";
            identity = cols.Where(c => (bool)c[1]).Select(c => Tr.Ident((string)c[0])).FirstOrDefault();
            sql = "INSERT INTO " + table + " " + list + Translate(t, sc, j) + (identity != null ? " RETURNING " + identity : "");
        }
        else if (u == "DELETE" && !t[1].Is("FROM")) sql = "DELETE FROM " + Translate(t, sc, 1);
        else sql = Translate(t, sc, 0, -1, cmd == 0);
        var r = Query(sql);
        if (Notify != null && cmd == 0xC1) Broker.Subscribe(this, sql);
        if (u is "INSERT" or "UPDATE" or "DELETE" && r.Affected > 0) Broker.Changed(this, sql, u);
        if (identity != null && r.Rows.Count > 0) sc.Ident = Convert.ToDecimal(r.Rows[^1][0]);
        if (r.Names.Length > 0 && cmd == 0xC1) O?.Rows(Spell(names, r.Names), r.Types, r.Rows);
        O?.Done(sc.InProc ? (byte)0xFF : (byte)0xFD, 1 | (NoCount || cmd == 0 ? 0 : 0x10), cmd, identity != null || cmd == 0xC1 ? r.Rows.Count : r.Affected);
    }

    // A table name ([dbo].[x], dbo.x, x) at t[j], as PostgreSQL knows it; j moves past it.
    static string Name(List<Tok> t, ref int j)
    {
        string name = t[j++].S;
        while (j + 1 < t.Count && t[j].Is(".")) { name = t[j + 1].S; j += 2; }
        // The schema part is dropped, so dbo.x and any other schema's x name the same PostgreSQL
        // table here, whereas SQL Server keeps tables of different schemas apart.
        return name.ToLowerInvariant();
    }

    // CREATE TABLE and ALTER TABLE ... ADD with T-SQL types; the names as written go into sys.names.
    // (A default fills the rows already there, as WITH VALUES does in SQL Server.)
    void Table(List<Tok> t, Scope sc)
    {
        int j = 2;
        string table = Name(t, ref j), spelt = t[j - 1].S;
        bool create = t[0].Is("CREATE");
        if (!create && !(j < t.Count && t[j].Is("ADD"))) { Query(Translate(t, sc, 0, -1, true)); return; }
        var parts = new List<string>();
        var names = create ? new List<(string, string)> { ("", spelt) } : new();
        foreach (var (s, e) in Tr.Args(t, j + 1, create ? Parser.Close(t, j) : t.Count))
        {
            if (t[s].U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK")
            {
                parts.Add((create ? "" : "ADD ") + Translate(t, sc, s, e, true));
                continue;
            }
            string col = t[s].S;
            int k = s + 1;
            string type = Types.Pg(Tr.Type(t, ref k), true);
            names.Add((col.ToLowerInvariant(), col));
            int end = e >= 2 && t[e - 1].Is("VALUES") && t[e - 2].Is("WITH") ? e - 2 : e;
            parts.Add((create ? "" : "ADD COLUMN ") + Tr.Ident(col) + " " + type + " " + Translate(t, sc, k, end, true));
        }
        Query(create ? "CREATE TABLE " + Tr.Ident(table) + " (" + string.Join(", ", parts) + ")" : "ALTER TABLE " + table + " " + string.Join(", ", parts));
        foreach (var (col, name) in names)
            Query("INSERT INTO sys.names VALUES (" + Tr.Quote(table) + ", " + Tr.Quote(col) + ", " + Tr.Quote(name) + ") ON CONFLICT (tbl, col) DO UPDATE SET name = excluded.name");
    }

    // Column names as the query wrote them; for * (and columns it did not name), as the tables were created.
    string[] Spell(string[] q, string[] pg)
    {
        if (q != null && !q.Contains(null) && q.Length == pg.Length) return q;
        // The spelling is looked up by column name alone, taking the first table in name order, so
        // if tables a and b both have a column that lowers to username, one spelt UserName in a,
        // both show as UserName; SQL Server gives each column its own name.
        var map = Query("SELECT col, name FROM sys.names WHERE col <> '' ORDER BY tbl").Rows.GroupBy(r => (string)r[0]).ToDictionary(g => g.Key, g => (string)g.First()[1]);
        int first = q == null ? 0 : Math.Max(0, Array.IndexOf(q, null)), tail = q == null || !q.Contains(null) ? 0 : q.Length - Array.LastIndexOf(q, null) - 1;
        return pg.Select((n, i) => i < first ? q[i] : i >= pg.Length - tail ? q[q.Length - (pg.Length - i)] : map.GetValueOrDefault(n, n)).ToArray();
    }

    void SelectVars(List<Tok> t, Scope sc)
    {
        var items = Tr.Items(t, 0, out _);
        var drop = items.SelectMany(it => new[] { it.S, it.S + 1 }).ToHashSet();
        var r = Query(Translate(t.Where((x, i) => !drop.Contains(i)).ToList(), sc));
        for (int k = 0; r.Rows.Count > 0 && k < items.Count; k++)
        {
            var v = Get(sc, t[items[k].S].S);
            v.Val = Types.Coerce(r.Rows[^1][k], v.Type);
        }
    }

    // EXEC of a stored procedure kept in sys.procs, arguments by position or by name.
    public void Exec(string name, List<(string Name, object Value, bool Default)> args, Scope caller)
    {
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) { ExecuteSql(args); return; }
        var r = Query("SELECT params, body FROM sys.procs WHERE name = " + Tr.Quote(name)).Rows;
        if (r.Count == 0) throw new Err(2812, "Could not find stored procedure '" + name + "'.");
        var sc = new Scope { InProc = true };
        Bind(Parser.Params((string)r[0][0]), args, sc, name, p => new Err(201, "Procedure or function '" + name + "' expects parameter '" + p + "', which was not supplied."));
        bool nc = NoCount;
        try { Bodies.GetOrAdd((string)r[0][1], Parser.Parse).All(s => Run(s, sc)); }
        catch (Err e) { e.Proc ??= name; throw; }
        finally { NoCount = nc; }
        // The RETURNSTATUS token carries 0 whatever the procedure did, while SQL Server sends the
        // value the procedure returned.
        if (!caller.InProc) { O?.Token(0x79).I32(0); O?.Done(0xFE, 1, 0, 0); }
    }

    // sp_executesql @stmt, @params, @p1 = ...: how the clients send parameterized commands.
    public void ExecuteSql(List<(string Name, object Value, bool Default)> args)
    {
        string stmt = (string)args[0].Value, decl = args.Count > 1 ? (string)args[1].Value ?? "" : "";
        var sc = new Scope { InProc = true };
        Bind(Parser.Params(decl), args.Skip(2).ToList(), sc, "sp_executesql",
            p => new Err(8178, "The parameterized query '(" + decl + ")" + stmt + "' expects the parameter '" + p + "', which was not supplied."));
        Batch(stmt, sc);
    }

    void Bind(List<(string Name, string Type, List<Tok> Default)> ps, List<(string Name, object Value, bool Default)> args, Scope sc, string name, Func<string, Err> missing)
    {
        int pos = 0;
        foreach (var a in args)
        {
            int k = a.Name == null ? pos++ : ps.FindIndex(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
            // A named argument that matches no parameter also gets error 8144 here; SQL Server
            // reports 8145, saying that the name is not a parameter of the procedure.
            if (k < 0 || k >= ps.Count) throw new Err(8144, "Procedure or function " + name + " has too many arguments specified.");
            if (!a.Default) sc.V[ps[k].Name] = new Var { Type = ps[k].Type, Val = Types.Coerce(a.Value, ps[k].Type) };
        }
        foreach (var p in ps.Where(p => !sc.V.ContainsKey(p.Name)))
            sc.V[p.Name] = new Var { Type = p.Type, Val = Types.Coerce(Eval(p.Default ?? throw missing(p.Name), sc), p.Type) };
    }
}
