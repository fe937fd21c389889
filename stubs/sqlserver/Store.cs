// Stands in for Microsoft SQL Server: each catalog (Initial Catalog) is a PostgreSQL database of that name,
// made when first asked for, with what T-SQL needs in it: citext, SQL Server's implicit conversions
// (int to bit, a string to datetime, a varchar compared with an int, string + string), DATEDIFF/DATEADD,
// the stored procedures (sys.procs), the names as created (sys.names), and these catalog views only:
//   sys.databases (name, database_id, state_desc), sys.database_files (file_id, name, type_desc, size in
//   8 KB pages, state_desc), sys.tables (name, object_id), sys.partitions (object_id, index_id, rows),
//   sys.indexes (name, object_id, index_id, type_desc, is_primary_key, is_unique), OBJECT_NAME(id) and
//   INFORMATION_SCHEMA.COLUMNS.
using Npgsql;

static class Store
{
    static readonly HashSet<string> Ready = new();

    static string Connection(string db) =>
        (Environment.GetEnvironmentVariable("PG_CONNECTION") ?? "Host=127.0.0.1;Port=54329;Username=postgres") + ";Database=" + db;

    public static NpgsqlConnection Open(string db)
    {
        db = db.ToLowerInvariant();
        // Names are folded to lower case and must be plain identifiers; SQL Server also accepts
        // other delimited names, such as ones with a hyphen or a space, which get error 4060 here.
        if (!System.Text.RegularExpressions.Regex.IsMatch(db, "^[a-z_][a-z0-9_]*$"))
            throw new Err(4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
        lock (Ready)
            if (!Ready.Contains(db))
            {
                using (var c = new NpgsqlConnection(Connection("postgres")))
                {
                    c.Open();
                    // A database that does not exist is made on first open here; SQL Server
                    // refuses a login to an unknown Initial Catalog with error 4060.
                    if (new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = '" + db + "'", c).ExecuteScalar() == null)
                        new NpgsqlCommand("CREATE DATABASE " + db, c).ExecuteNonQuery();
                }
                using (var c = new NpgsqlConnection(Connection(db)))
                {
                    c.Open();
                    if (new NpgsqlCommand("SELECT to_regclass('sys.procs') IS NULL", c).ExecuteScalar() is true)
                    {
                        new NpgsqlCommand(Init.Replace("@db", db), c).ExecuteNonQuery();
                        c.ReloadTypes();
                    }
                }
                Ready.Add(db);
            }
        var conn = new NpgsqlConnection(Connection(db));
        conn.Open();
        return conn;
    }

    /// <summary>
    /// In SQL Server a string compared with an int that does not hold a whole number raises
    /// conversion error 245; sys.eq gives NULL instead, so such rows just fail the test.
    /// sys.datediff and sys.dateadd handle only the units ss, mi, hh, dd, wk, mm and yy and give
    /// NULL for any other, where SQL Server also has units such as millisecond and quarter.
    /// sys.partitions has one row per table, where SQL Server has one per index or partition.
    /// </summary>
    const string Init = """
        CREATE EXTENSION IF NOT EXISTS citext;
        CREATE SCHEMA sys;
        ALTER DATABASE @db SET datestyle = 'ISO, MDY';
        CREATE TABLE sys.procs (name citext PRIMARY KEY, params text, body text);
        CREATE TABLE sys.names (tbl text, col text, name text, PRIMARY KEY (tbl, col));
        UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'int4'::regtype AND casttarget = 'bool'::regtype;
        CREATE FUNCTION sys.dt(s text) RETURNS timestamp LANGUAGE sql STABLE AS
          $$ SELECT CASE WHEN btrim(s) = '' THEN timestamp '1900-01-01' ELSE timestamp_in(textout(s), 0, -1) END $$;
        CREATE CAST (text AS timestamp) WITH FUNCTION sys.dt(text) AS IMPLICIT;
        CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
        CREATE FUNCTION sys.eq(a text, b int) RETURNS boolean LANGUAGE sql IMMUTABLE AS
          $$ SELECT CASE WHEN a ~ '^\s*[-+]?[0-9]+\s*$' THEN a::numeric = b END $$;
        CREATE FUNCTION sys.ne(a text, b int) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT NOT sys.eq(a, b) $$;
        CREATE OPERATOR = (LEFTARG = text, RIGHTARG = int, FUNCTION = sys.eq, NEGATOR = <>);
        CREATE OPERATOR <> (LEFTARG = text, RIGHTARG = int, FUNCTION = sys.ne, NEGATOR = =);
        -- DATEDIFF counts the boundaries crossed, as SQL Server does.
        CREATE FUNCTION sys.datediff(u text, a timestamp, b timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
          SELECT (CASE u
            WHEN 'ss' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))
            WHEN 'mi' THEN extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60
            WHEN 'hh' THEN extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600
            WHEN 'dd' THEN b::date - a::date
            WHEN 'wk' THEN ((b::date - extract(dow FROM b)::int) - (a::date - extract(dow FROM a)::int)) / 7
            WHEN 'mm' THEN (extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a)
            WHEN 'yy' THEN extract(year FROM b) - extract(year FROM a) END)::int $$;
        CREATE FUNCTION sys.dateadd(u text, n float8, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
          SELECT CASE u WHEN 'mm' THEN d + make_interval(months => trunc(n)::int) WHEN 'yy' THEN d + make_interval(years => trunc(n)::int)
            ELSE d + trunc(n) * CASE u WHEN 'ss' THEN interval '1 second' WHEN 'mi' THEN interval '1 minute' WHEN 'hh' THEN interval '1 hour'
              WHEN 'dd' THEN interval '1 day' WHEN 'wk' THEN interval '7 days' END END $$;
        CREATE FUNCTION sys.dateadd(u text, n float8, d int) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
          $$ SELECT sys.dateadd(u, n, timestamp '1900-01-01' + d * interval '1 day') $$;
        -- SUM and AVG give SQL Server's types: sys.sumfix(sum(x), min(x)), sys.avgfix(avg(x), min(x)).
        CREATE FUNCTION sys.sumfix(s bigint, m int) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT s::int $$;
        CREATE FUNCTION sys.sumfix(s bigint, m smallint) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT s::int $$;
        CREATE FUNCTION sys.sumfix(s numeric, m bigint) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT s::bigint $$;
        CREATE FUNCTION sys.sumfix(s anyelement, m anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS $$ SELECT s $$;
        CREATE FUNCTION sys.avgfix(a numeric, m int) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(a)::int $$;
        CREATE FUNCTION sys.avgfix(a numeric, m smallint) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(a)::int $$;
        CREATE FUNCTION sys.avgfix(a numeric, m bigint) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(a)::bigint $$;
        CREATE FUNCTION sys.avgfix(a numeric, m numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT round(a, greatest(scale(m), 6)) $$;
        CREATE FUNCTION sys.avgfix(a anyelement, m anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS $$ SELECT a $$;
        -- Catalog views in SQL Server's names.
        CREATE FUNCTION sys.name(t text, c text DEFAULT '') RETURNS text LANGUAGE sql STABLE AS
          $$ SELECT coalesce((SELECT name FROM sys.names n WHERE n.tbl = t AND n.col = c), CASE WHEN c = '' THEN t ELSE c END) $$;
        CREATE FUNCTION sys.object_name(id int) RETURNS text LANGUAGE sql STABLE AS $$ SELECT sys.name(relname) FROM pg_class WHERE oid = id $$;
        CREATE VIEW sys.databases AS SELECT datname::citext AS name, oid::int AS database_id, 'ONLINE'::text AS state_desc
          FROM pg_database WHERE NOT datistemplate;
        CREATE VIEW sys.database_files AS
          SELECT 1 AS file_id, current_database()::citext AS name, 'ROWS'::text AS type_desc, (pg_database_size(current_database()) / 8192)::int AS size, 'ONLINE'::text AS state_desc
          UNION ALL SELECT 2, (current_database() || '_log')::citext, 'LOG', (SELECT coalesce(sum(size), 0) / 8192 FROM pg_ls_waldir())::int, 'ONLINE';
        CREATE VIEW sys.tables AS SELECT sys.name(relname)::citext AS name, oid::int AS object_id FROM pg_class
          WHERE relkind = 'r' AND relnamespace = 'public'::regnamespace;
        CREATE VIEW sys.partitions AS SELECT object_id,
            CASE WHEN EXISTS (SELECT 1 FROM pg_index WHERE indrelid = object_id AND indisprimary) THEN 1 ELSE 0 END AS index_id,
            (xpath('/row/c/text()', query_to_xml(format('SELECT count(*) AS c FROM %s', object_id::oid::regclass), false, true, '')))[1]::text::bigint AS rows
          FROM sys.tables;
        CREATE VIEW sys.indexes AS
          SELECT i.relname::citext AS name, x.indrelid::int AS object_id,
            (CASE WHEN x.indisprimary THEN 1 ELSE 1 + row_number() OVER (PARTITION BY x.indrelid, x.indisprimary ORDER BY i.oid) END)::int AS index_id,
            CASE WHEN x.indisprimary THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END::text AS type_desc, x.indisprimary AS is_primary_key, x.indisunique AS is_unique
          FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid JOIN pg_class t ON t.oid = x.indrelid WHERE t.relnamespace = 'public'::regnamespace;
        CREATE VIEW sys.info_columns AS SELECT current_database()::citext AS table_catalog, 'dbo'::citext AS table_schema,
            sys.name(table_name)::citext AS table_name, sys.name(table_name, column_name)::citext AS column_name, ordinal_position::int,
            column_default::text, is_nullable::citext, data_type::citext, character_maximum_length::int
          FROM information_schema.columns WHERE table_schema = 'public';
        """;
}
