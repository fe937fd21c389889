// Stands in for Microsoft SQL Server: reads T-SQL into tokens and statements, the subset the project
// uses: statements with or without semicolons, DECLARE, SET, SELECT @v =, IF/ELSE, BEGIN/END, EXEC with
// positional and named arguments (or a procedure named first in a batch), EXEC(@sql), CREATE PROCEDURE.
using System.Text;

enum K { Id, QId, Str, Num, Var, Op }

class Tok
{
    public K K;
    public string S;
    public int P, E;
    public string U => K == K.Id ? S.ToUpperInvariant() : null;
    public bool Is(string s) => K == K.Op ? S == s : K == K.Id && S.Equals(s, StringComparison.OrdinalIgnoreCase);
}

class Stmt
{
    public string K;      // BLOCK IF DECLARE SET OPT SQL SELVAR EXEC EXECSTR PROC RETURN NOP
    public List<Tok> T;   // the statement's tokens, IF's condition, SET's expression, EXEC(...)'s expression
    public Stmt A, B;     // IF's then and else
    public List<Stmt> L;  // BLOCK
    public string N;      // SET's variable, EXEC's or PROC's procedure
    public List<(string Name, string Type, List<Tok> Expr)> V;  // DECLARE's variables, EXEC's arguments
}

class Err : Exception
{
    public int Number;
    public string Proc;
    public Err(int number, string message) : base(message) { Number = number; }
}

class Parser
{
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE",
      "RETURN", "PRINT", "CREATE", "ALTER", "DROP", "TRUNCATE" };

    readonly List<Tok> t;
    readonly string src;
    int p;

    Parser(string s) { src = s; t = Lex(s); }

    public static List<Stmt> Parse(string s)
    {
        var ps = new Parser(s);
        var r = new List<Stmt>();
        for (ps.Skip(";"); ps.p < ps.t.Count; ps.Skip(";")) r.Add(ps.Statement());
        return r;
    }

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
            // An unclosed comment here runs to the end of the batch and comments do not nest,
            // whereas SQL Server nests them and reports a missing end comment mark.
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { i = s.IndexOf("*/", i + 2); i = i < 0 ? n : i + 2; continue; }
            K k;
            string v;
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                for (i++; ; sb.Append(s[i++]))
                {
                    if (i >= n) throw new Err(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    if (s[i] != close) continue;
                    if (i + 1 < n && s[i + 1] == close) { i++; continue; }
                    i++;
                    break;
                }
                k = c == '\'' ? K.Str : K.QId;
                v = sb.ToString();
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                for (i++; i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$' or '@'); i++) { }
                v = s[st..i];
                k = c == '@' ? K.Var : K.Id;
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i + 1 < n && s[i] is 'e' or 'E' && (char.IsDigit(s[i + 1]) || s[i + 1] is '-' or '+'))
                    for (i += 2; i < n && char.IsDigit(s[i]); i++) { }
                v = s[st..i];
                k = K.Num;
            }
            else
            {
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                // Only these four pairs are joined, so +=, -=, *=, /=, !< and !> come out as two
                // tokens and SET @v += 1 is not read as an assignment, though SQL Server accepts
                // all of them.
                v = two is "<=" or ">=" or "<>" or "!=" ? two : c.ToString();
                i += v.Length;
                k = K.Op;
            }
            r.Add(new Tok { K = k, S = v, P = st, E = i });
        }
        return r;
    }

    bool At(string s) => p < t.Count && t[p].Is(s);
    void Skip(string s) { while (At(s)) p++; }
    Err Syntax() => new Err(102, p < t.Count ? "Incorrect syntax near '" + t[p].S + "'." : "Incorrect syntax near the end of the batch.");

    Stmt Statement()
    {
        if (p >= t.Count) throw Syntax();
        var x = t[p];
        string u = x.U;
        int first = p;
        switch (u)
        {
            case "BEGIN":
                p++;
                var block = new List<Stmt>();
                for (Skip(";"); !At("END"); Skip(";")) block.Add(Statement());
                p++;
                return new Stmt { K = "BLOCK", L = block };
            case "IF":
                p++;
                var s = new Stmt { K = u, T = Until("IF"), A = Statement() };
                int save = p;
                Skip(";");
                if (At("ELSE")) { p++; s.B = Statement(); } else p = save;
                return s;
            case "DECLARE":
                p++;
                var vars = new List<(string, string, List<Tok>)>();
                do
                {
                    if (p >= t.Count || t[p].K != K.Var) throw Syntax();
                    string name = t[p++].S;
                    if (At("AS")) p++;
                    string type = Tr.Type(t, ref p);
                    vars.Add((name, type, At("=") && ++p > 0 ? Until("SET", true) : null));
                } while (At(",") && ++p > 0);
                return new Stmt { K = "DECLARE", V = vars };
            case "SET":
                if (p + 2 < t.Count && t[p + 1].K == K.Var && t[p + 2].Is("="))
                {
                    p += 3;
                    return new Stmt { K = "SET", N = t[p - 2].S, T = Until("SET") };
                }
                return new Stmt { K = "OPT", T = Until("SET") };
            case "SELECT":
                return new Stmt { K = p + 2 < t.Count && t[p + 1].K == K.Var && t[p + 2].Is("=") ? "SELVAR" : "SQL", T = Until(u) };
            case "EXEC":
            case "EXECUTE":
                p++;
                if (!At("(")) return Exec();
                int close = Close(t, p);
                var e = t.GetRange(p + 1, close - p - 1);
                p = close + 1;
                return new Stmt { K = "EXECSTR", T = e };
            case "RETURN":
                p++;
                // Only a bare RETURN is read; a return code after it, which SQL Server accepts, is
                // left to be parsed as the next statement.
                return new Stmt { K = "RETURN" };
            case "PRINT":
                p++;
                Until(u);
                return new Stmt { K = "NOP" };
            case "CREATE":
            case "ALTER":
                int q = p + 1;
                if (q + 1 < t.Count && t[q].Is("OR") && t[q + 1].Is("ALTER")) q += 2;
                // CREATE or ALTER PROCEDURE is taken anywhere in the batch, whereas SQL Server
                // requires it to be the batch's first statement.
                if (q < t.Count && (t[q].Is("PROC") || t[q].Is("PROCEDURE"))) return Proc(q + 1);
                return new Stmt { K = "SQL", T = Until(u) };
            case "INSERT":
            case "UPDATE":
            case "DELETE":
            case "DROP":
            case "TRUNCATE":
                return new Stmt { K = "SQL", T = Until(u) };
        }
        // A procedure named without EXEC at the start of a batch.
        if (first == 0 && (x.K == K.Id || x.K == K.QId)) return Exec();
        // Other statements SQL Server accepts, such as WHILE, MERGE or WITH, end here with error
        // 102 unless they open the batch, where they are taken as a procedure name.
        throw Syntax();
    }

    // The tokens from p up to a semicolon or, at depth 0, the keyword that starts the next statement.
    List<Tok> Until(string kind, bool comma = false)
    {
        int st = p, depth = 0, cases = 0;
        bool seenSet = false, seenSource = false;
        for (; p < t.Count; p++)
        {
            var x = t[p];
            if (x.Is("(")) { depth++; continue; }
            if (x.Is(")")) { if (depth == 0) break; depth--; continue; }
            if (depth > 0) continue;
            if (x.Is(";") || (comma && x.Is(","))) break;
            string u = x.U;
            if (u == "CASE") { cases++; continue; }
            if (u == "END" && cases > 0) { cases--; continue; }
            if (u == "VALUES") seenSource = true;
            if (u == null || cases > 0 || p == st || !Starts.Contains(u)) continue;
            string prev = t[p - 1].U;
            if (prev == "ON" && u is "DELETE" or "UPDATE") continue;
            if (u == "SELECT" && (prev is "UNION" or "ALL" or "EXCEPT" || (kind == "INSERT" && !seenSource))) { seenSource = true; continue; }
            if (u == "SET" && kind == "UPDATE" && !seenSet) { seenSet = true; continue; }
            if (u is "ALTER" or "DROP" && p + 1 < t.Count && (t[p + 1].Is("COLUMN") || t[p + 1].Is("CONSTRAINT"))) continue;
            break;
        }
        return t.GetRange(st, p - st);
    }

    public static int Close(List<Tok> t, int open)
    {
        for (int i = open, depth = 0; i < t.Count; i++)
            if (t[i].Is("(")) depth++;
            else if (t[i].Is(")") && --depth == 0) return i;
        throw new Err(102, "Incorrect syntax near '('.");
    }

    string Name()
    {
        string name = t[p++].S;
        // Only the last part of a dotted name is kept, so the schema is dropped and dbo.p and x.p
        // name the same procedure, unlike SQL Server.
        while (At(".") && p + 1 < t.Count) { name = t[p + 1].S; p += 2; }
        return name;
    }

    // name [arg | @p = arg] [, ...]
    Stmt Exec()
    {
        string name = Name();
        var args = new List<(string, string, List<Tok>)>();
        if (p < t.Count && !At(";") && !(t[p].K == K.Id && Starts.Contains(t[p].S)))
            do
            {
                string pname = null;
                if (p + 1 < t.Count && t[p].K == K.Var && t[p + 1].Is("=")) { pname = t[p].S; p += 2; }
                args.Add((pname, null, Until("EXEC", true)));
            } while (At(",") && ++p > 0);
        return new Stmt { K = "EXEC", N = name, V = args };
    }

    // CREATE/ALTER PROCEDURE name params AS body: the rest of the batch, kept as text.
    Stmt Proc(int q)
    {
        p = q;
        string name = Name();
        int ps = p, depth = 0;
        for (; p < t.Count && !(depth == 0 && t[p].Is("AS")); p++)
            depth += t[p].Is("(") ? 1 : t[p].Is(")") ? -1 : 0;
        if (p >= t.Count) throw Syntax();
        var r = new Stmt { K = "PROC", N = name, V = new() { (p > ps ? src[t[ps].P..t[p].P] : "", src[t[p].E..], null) } };
        p = t.Count;
        return r;
    }

    // A procedure's or sp_executesql's parameter list: @p type [= default] [OUTPUT], ...
    public static List<(string Name, string Type, List<Tok> Default)> Params(string s)
    {
        var ps = new Parser(s);
        var r = new List<(string, string, List<Tok>)>();
        if (ps.At("(")) ps.p++;
        while (ps.p < ps.t.Count && ps.t[ps.p].K == K.Var)
        {
            string name = ps.t[ps.p++].S;
            if (ps.At("AS")) ps.p++;
            string type = Tr.Type(ps.t, ref ps.p);
            var def = ps.At("=") && ++ps.p > 0 ? ps.Until("SET", true) : null;
            r.Add((name, type, def));
            while (ps.p < ps.t.Count && !ps.At(",")) ps.p++;
            ps.p++;
        }
        return r;
    }
}
