// Stands in for Microsoft SQL Server: runs T-SQL statements for one connection. Control flow, variables
// and procedures are interpreted here; each query or DML statement is translated (Tr) and run on the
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
    bool noCount;
    long rowCount;
    object identity;
    static readonly ConcurrentDictionary<string, List<Stmt>> Bodies = new();

    public Session(string db) { C = Store.Open(db); }

    public void Batch(string sql, Scope sc)
    {
        foreach (var s in Parser.Parse(sql))
            if (Run(s, sc) == 3) break;
    }

    // 0 = next statement, 1 = BREAK, 2 = CONTINUE, 3 = RETURN
    int Run(Stmt s, Scope sc)
    {
        switch (s.K)
        {
            case "BLOCK":
                foreach (var x in s.L) { int f = Run(x, sc); if (f != 0) return f; }
                return 0;
            case "IF":
                return Cond(s.T, sc) ? Run(s.A, sc) : s.B == null ? 0 : Run(s.B, sc);
            case "WHILE":
                while (Cond(s.T, sc)) { int f = Run(s.A, sc); if (f == 1) break; if (f == 3) return 3; }
                return 0;
            case "DECLARE":
                foreach (var (name, type, e) in s.V)
                {
                    Types.Pg(type, false);
                    sc.V[name] = new Var { Type = type, Val = e == null ? null : Types.Coerce(Eval(e, sc), type) };
                }
                return 0;
            case "SET":
                var v = Get(sc, s.N);
                var expr = s.T;
                if (s.B.K != "=")
                {
                    expr = new List<Tok> { new Tok { K = K.Var, S = s.N }, new Tok { K = K.Op, S = s.B.K[..1] }, new Tok { K = K.Op, S = "(" } };
                    expr.AddRange(s.T);
                    expr.Add(new Tok { K = K.Op, S = ")" });
                }
                v.Val = Types.Coerce(Eval(expr, sc), v.Type);
                return 0;
            case "OPT":
                Option(s.T, sc);
                return 0;
            case "SQL":
                Sql(s.T, sc);
                return 0;
            case "SELVAR":
                SelectVars(s.T, sc);
                return 0;
            case "EXEC":
                var args = s.V.Select(a => (a.Name, a.Expr.Count == 1 && a.Expr[0].Is("DEFAULT") ? null : Eval(a.Expr, sc), a.Expr.Count == 1 && a.Expr[0].Is("DEFAULT"))).ToList();
                var outs = s.V.Select(a => a.Type != null && a.Expr.Count == 1 && a.Expr[0].K == K.Var ? a.Expr[0].S : null).ToList();
                Exec(s.N, args, sc, outs);
                return 0;
            case "EXECSTR":
                Batch(Convert.ToString(Eval(s.T, sc)), new Scope { InProc = sc.InProc });
                return 0;
            case "PROC":
                Parser.Parse(s.V[0].Type);
                Query("INSERT INTO sys.procs VALUES (" + Tr.Quote(s.N) + ", " + Tr.Quote(s.V[0].Name) + ", " + Tr.Quote(s.V[0].Type) +
                      ") ON CONFLICT (name) DO UPDATE SET params = excluded.params, body = excluded.body");
                return 0;
            case "RETURN": return 3;
            case "BREAK": return 1;
            case "CONTINUE": return 2;
            case "RAISERROR": throw new Err(50000, s.T.FirstOrDefault(x => x.K == K.Str)?.S ?? "");
        }
        return 0;
    }

    static Var Get(Scope sc, string name) =>
        sc.V.TryGetValue(name, out var v) ? v : throw new Err(137, "Must declare the scalar variable \"" + name + "\".");

    string Literal(Tok x, Scope sc)
    {
        switch (x.S.ToUpperInvariant())
        {
            case "@@SCOPE_IDENTITY": return Types.Literal(sc.Ident, "numeric(38,0)");
            case "@@IDENTITY": return Types.Literal(identity, "numeric(38,0)");
            case "@@ROWCOUNT": return rowCount.ToString();
            case "@@ERROR": case "@@TRANCOUNT": return "0";
            case "@@SPID": return "pg_backend_pid()";
        }
        var v = Get(sc, x.S);
        return Types.Literal(v.Val, v.Type);
    }

    string Translate(List<Tok> t, Scope sc, int a = 0, bool ddl = false) => Translate(t, sc, a, t.Count, ddl);
    string Translate(List<Tok> t, Scope sc, int a, int b, bool ddl = false) => new Tr(t, x => Literal(x, sc)) { Ddl = ddl }.Range(a, b);

    object Eval(List<Tok> e, Scope sc)
    {
        if (e.Count == 1)
        {
            var x = e[0];
            if (x.K == K.Str) return x.S;
            if (x.K == K.Num) return x.S.Contains('.') ? decimal.Parse(x.S, System.Globalization.CultureInfo.InvariantCulture) : long.TryParse(x.S, out long n) && n <= int.MaxValue ? (int)n : (object)decimal.Parse(x.S);
            if (x.K == K.Var && !x.S.StartsWith("@@")) return Get(sc, x.S).Val;
            if (x.Is("NULL")) return null;
        }
        var r = Query("SELECT " + Translate(e, sc));
        return r.Rows.Count > 0 ? r.Rows[0][0] : null;
    }

    bool Cond(List<Tok> e, Scope sc) => Query("SELECT (" + Translate(e, sc) + ")").Rows[0][0] is true;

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
                "42883" => new Err(402, e.MessageText),
                "23505" => new Err(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint '" + e.ConstraintName + "'. Cannot insert duplicate key in object 'dbo." + e.TableName + "'."),
                "23502" => new Err(515, "Cannot insert the value NULL into column '" + e.ColumnName + "', table '" + e.TableName + "'; column does not allow nulls."),
                "22P02" or "22007" or "22008" => new Err(245, "Conversion failed: " + e.MessageText),
                "22012" => new Err(8134, "Divide by zero error encountered."),
                "42P07" or "42701" => new Err(2714, "There is already an object named '" + q + "' in the database."),
                "42601" => new Err(102, "Incorrect syntax: " + e.MessageText),
                _ => new Err(50000, e.MessageText)
            };
        }
    }

    void Done(Scope sc, int cmd, long count)
    {
        rowCount = count;
        O?.Done(sc.InProc ? (byte)0xFF : (byte)0xFD, 1 | (noCount || cmd == 0 ? 0 : 0x10), cmd, count);
    }

    void Sql(List<Tok> t, Scope sc)
    {
        string u = t[0].U, sql;
        string[] names = null;
        int cmd = 0;
        string table = null;
        int j = 0;
        if (u == "SELECT")
        {
            cmd = 0xC1;
            Tr.Items(t, 0, t.Count, out int end);
            if (end < t.Count && t[end].Is("INTO")) cmd = 0xC3; else names = Tr.Names(t);
            sql = Translate(t, sc);
        }
        else if ((u == "CREATE" || u == "ALTER") && t[1].Is("TABLE")) { Table(t, sc); return; }
        else if (u == "DROP" && (t[1].Is("PROC") || t[1].Is("PROCEDURE")))
        {
            Query("DELETE FROM sys.procs WHERE name = " + Tr.Quote(t[^1].S));
            return;
        }
        else if (u == "INSERT")
        {
            cmd = 0xC3;
            j = t[1].Is("INTO") ? 2 : 1;
            table = Name(t, ref j);
            var cols = Query("SELECT attname::text, attidentity <> '' FROM pg_attribute WHERE attrelid = to_regclass(" + Tr.Quote(table) +
                             ") AND attnum > 0 AND NOT attisdropped ORDER BY attnum").Rows;
            if (cols.Count == 0) throw new Err(208, "Invalid object name '" + table + "'.");
            string list = j < t.Count && t[j].Is("(") && !t[j + 1].Is("SELECT") ? "" : "(" + string.Join(", ", cols.Where(c => !(bool)c[1]).Select(c => Tr.Ident((string)c[0]))) + ") ";
            string idc = cols.Where(c => (bool)c[1]).Select(c => Tr.Ident((string)c[0])).FirstOrDefault();
            sql = "INSERT INTO " + table + " " + list + Translate(t, sc, j) + (idc != null ? " RETURNING " + idc : "");
            if (idc == null) table = null;
        }
        else if (u == "DELETE") { cmd = 0xC4; sql = t[1].Is("FROM") ? Translate(t, sc) : "DELETE FROM " + Translate(t, sc, 1); }
        else if (u == "UPDATE") { cmd = 0xC5; sql = Translate(t, sc); }
        else sql = Translate(t, sc, 0, true) + (u == "TRUNCATE" ? " RESTART IDENTITY" : "");
        var r = Query(sql);
        if (table != null)
        {
            if (r.Rows.Count > 0) identity = sc.Ident = Convert.ToDecimal(r.Rows[^1][0]);
            Done(sc, cmd, r.Rows.Count);
            return;
        }
        if (r.Names.Length > 0 && cmd == 0xC1) O?.Rows(Spell(names, r.Names), r.Types, r.Rows);
        Done(sc, cmd, cmd == 0xC1 ? r.Rows.Count : r.Affected);
    }

    // A table name ([dbo].[x], dbo.x, x) at t[j], as PostgreSQL knows it; j moves past it.
    static string Name(List<Tok> t, ref int j)
    {
        string name = t[j++].S;
        while (j + 1 < t.Count && t[j].Is(".")) { name = t[j + 1].S; j += 2; }
        return name.ToLowerInvariant();
    }

    // CREATE TABLE and ALTER TABLE ... ADD, with T-SQL types; names are kept as written in sys.names.
    void Table(List<Tok> t, Scope sc)
    {
        int j = 2;
        string table = Name(t, ref j), spelt = t[j - 1].S;
        bool create = t[0].Is("CREATE");
        if (!create && !(j < t.Count && t[j].Is("ADD"))) { Query(Translate(t, sc, 0, true)); return; }
        int a = create ? j + 1 : j + 1, b = create ? Parser.Close(t, j) : t.Count;
        var parts = new List<string>();
        var later = new List<string>();
        var names = new List<(string, string)>();
        if (create) names.Add(("", spelt));
        foreach (var (s, e) in Tr.Args(t, a, b))
        {
            if (t[s].U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX")
            {
                parts.Add((create ? "" : "ADD ") + Translate(t, sc, s, e, true));
                continue;
            }
            string col = t[s].S;
            int k = s + 1;
            string type = Types.Pg(Tr.Type(t, ref k), true);
            names.Add((col.ToLowerInvariant(), col));
            int d = k;
            while (d < e && !t[d].Is("DEFAULT")) d++;
            bool keep = create || t.GetRange(k, e - k).Any(x => x.Is("NOT") || x.Is("VALUES"));
            int ee = e >= 2 && t[e - 1].Is("VALUES") && t[e - 2].Is("WITH") ? e - 2 : e;
            int cd = d >= 2 && t[d - 2].Is("CONSTRAINT") ? d - 2 : d;
            string def = d < ee ? Translate(t, sc, d + 1, ee, true) : null;
            string opts = Translate(t, sc, k, cd, true);
            parts.Add((create ? "" : "ADD COLUMN ") + Tr.Ident(col) + " " + type + " " + opts + (def != null && keep ? " DEFAULT " + def : ""));
            // SQL Server leaves existing rows NULL in a new nullable column with a default.
            if (def != null && !keep) later.Add("ALTER TABLE " + table + " ALTER COLUMN " + Tr.Ident(col) + " SET DEFAULT " + def);
        }
        Query(create ? "CREATE TABLE " + Tr.Ident(table) + " (" + string.Join(", ", parts) + ")" : "ALTER TABLE " + table + " " + string.Join(", ", parts));
        foreach (var l in later) Query(l);
        foreach (var (col, name) in names)
            Query("INSERT INTO sys.names VALUES (" + Tr.Quote(table) + ", " + Tr.Quote(col) + ", " + Tr.Quote(name) + ") ON CONFLICT (tbl, col) DO UPDATE SET name = excluded.name");
    }

    // Column names as the query wrote them; for * and unnamed queries, as the tables were created.
    string[] Spell(string[] q, string[] pg)
    {
        if (q != null && !q.Contains(null) && q.Length == pg.Length) return q;
        Dictionary<string, string> map = null;
        string Created(int i)
        {
            map ??= Query("SELECT col, name FROM sys.names WHERE col <> '' ORDER BY tbl").Rows.GroupBy(r => (string)r[0]).ToDictionary(g => g.Key, g => (string)g.First()[1]);
            return map.TryGetValue(pg[i], out var s) ? s : pg[i];
        }
        var r = new string[pg.Length];
        int first = q == null ? 0 : Array.IndexOf(q, null), tail = q == null || first < 0 ? 0 : q.Length - Array.LastIndexOf(q, null) - 1;
        if (first < 0) first = 0;
        for (int i = 0; i < pg.Length; i++)
            r[i] = i < first ? q[i] : i >= pg.Length - tail ? q[q.Length - (pg.Length - i)] : Created(i);
        return r;
    }

    void SelectVars(List<Tok> t, Scope sc)
    {
        var items = Tr.Items(t, 0, t.Count, out _);
        var drop = new HashSet<int>();
        foreach (var it in items)
        {
            if (t[it.S].K != K.Var || !t[it.S + 1].Is("=")) throw new Err(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            drop.Add(it.S);
            drop.Add(it.S + 1);
        }
        var r = Query(Translate(t.Where((x, i) => !drop.Contains(i)).ToList(), sc));
        if (r.Rows.Count > 0)
            for (int k = 0; k < items.Count; k++)
            {
                var v = Get(sc, t[items[k].S].S);
                v.Val = Types.Coerce(r.Rows[^1][k], v.Type);
            }
        rowCount = r.Rows.Count;
    }

    void Option(List<Tok> t, Scope sc)
    {
        if (t.Count < 3) return;
        if (t[1].Is("NOCOUNT")) noCount = t[2].Is("ON");
        if (t[1].Is("IDENTITY_INSERT") && t[^1].Is("OFF"))
        {
            int j = 2;
            string table = Name(t, ref j);
            Query("SELECT setval(pg_get_serial_sequence(" + Tr.Quote(table) + ", attname), coalesce((xpath('/row/m/text()', query_to_xml(format('SELECT max(%I) AS m FROM %I', attname, " +
                  Tr.Quote(table) + "), false, true, '')))[1]::text::bigint, 0) + 1, false) FROM pg_attribute WHERE attrelid = to_regclass(" + Tr.Quote(table) + ") AND attidentity <> ''");
        }
    }

    // EXEC of a stored procedure kept in sys.procs; arguments by position or by name.
    public void Exec(string name, List<(string Name, object Value, bool Default)> args, Scope caller, List<string> outs = null)
    {
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) { ExecuteSql(args); return; }
        var r = Query("SELECT params, body FROM sys.procs WHERE name = " + Tr.Quote(name)).Rows;
        if (r.Count == 0) throw new Err(2812, "Could not find stored procedure '" + name + "'.");
        var ps = Parser.Params((string)r[0][0]);
        var sc = new Scope { InProc = true };
        Bind(ps, args, sc, name, p => new Err(201, "Procedure or function '" + name + "' expects parameter '" + p + "', which was not supplied."));
        bool nc = noCount;
        try
        {
            foreach (var s in Bodies.GetOrAdd((string)r[0][1], Parser.Parse))
                if (Run(s, sc) == 3) break;
        }
        catch (Err e) { e.Proc ??= name; throw; }
        finally { noCount = nc; }
        for (int i = 0; outs != null && i < outs.Count; i++)
            if (outs[i] != null)
            {
                var p = args[i].Name == null ? ps[i] : ps.First(x => x.Name.Equals(args[i].Name, StringComparison.OrdinalIgnoreCase));
                var v = Get(caller, outs[i]);
                v.Val = Types.Coerce(sc.V[p.Name].Val, v.Type);
            }
        if (!caller.InProc) { O?.Token(0x79).I32(0); O?.Done(0xFE, 1, 0, 0); }
    }

    // sp_executesql @stmt, @params, @p1 = ..., as the clients send parameterized commands.
    public void ExecuteSql(List<(string Name, object Value, bool Default)> args)
    {
        string stmt = (string)args[0].Value, decl = args.Count > 1 ? (string)args[1].Value ?? "" : "";
        var sc = new Scope { InProc = true };
        Bind(Parser.Params(decl), args.Skip(2).ToList(), sc, "sp_executesql",
            p => new Err(8178, "The parameterized query '(" + decl + ")" + stmt + "' expects the parameter '" + p + "', which was not supplied."));
        Batch(stmt, sc);
    }

    void Bind(List<(string Name, string Type, List<Tok> Default, bool Output)> ps, List<(string Name, object Value, bool Default)> args, Scope sc, string name, Func<string, Err> missing)
    {
        int pos = 0;
        foreach (var a in args)
        {
            int k = a.Name == null ? pos++ : ps.FindIndex(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
            if (k < 0 || k >= ps.Count)
                throw a.Name == null ? new Err(8144, "Procedure or function " + name + " has too many arguments specified.") : new Err(8145, a.Name + " is not a parameter for procedure " + name + ".");
            if (!a.Default) sc.V[ps[k].Name] = new Var { Type = ps[k].Type, Val = Types.Coerce(a.Value, ps[k].Type) };
        }
        foreach (var p in ps)
            if (!sc.V.ContainsKey(p.Name))
            {
                if (p.Default == null) throw missing(p.Name);
                sc.V[p.Name] = new Var { Type = p.Type, Val = Types.Coerce(Eval(p.Default, sc), p.Type) };
            }
    }
}
