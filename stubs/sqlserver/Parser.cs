// Stands in for Microsoft SQL Server: reads T-SQL into tokens and statements (the subset the project
// uses: statement sequences with or without semicolons, DECLARE, SET, SELECT @v =, IF/ELSE, WHILE,
// BEGIN/END, EXEC with positional and named arguments, EXEC(@sql), CREATE/ALTER PROCEDURE).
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
    public string K;      // BLOCK IF WHILE DECLARE SET OPT SQL SELVAR EXEC EXECSTR PROC RETURN BREAK CONTINUE NOP RAISERROR
    public List<Tok> T;   // the statement's tokens, or IF/WHILE's condition, or SET's expression
    public Stmt A, B;     // IF's then/else, WHILE's body
    public List<Stmt> L;  // BLOCK
    public string N;      // variable or procedure name
    public List<(string Name, string Type, List<Tok> Expr)> V;  // DECLARE's variables, EXEC's arguments (Type "OUTPUT")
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
    { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "WHILE", "RETURN",
      "PRINT", "CREATE", "ALTER", "DROP", "TRUNCATE", "BREAK", "CONTINUE", "RAISERROR", "COMMIT", "ROLLBACK" };

    readonly List<Tok> t;
    readonly string src;
    int p;

    Parser(string s) { src = s; t = Lex(s); }

    public static List<Stmt> Parse(string s)
    {
        var ps = new Parser(s);
        var r = new List<Stmt>();
        while (true)
        {
            ps.Skip(";");
            if (ps.p >= ps.t.Count) return r;
            r.Add(ps.Statement());
        }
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
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < n);
                continue;
            }
            K k;
            string v;
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= n) throw new Err(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    if (s[i] == close)
                    {
                        if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                k = c == '\'' ? K.Str : K.QId;
                v = sb.ToString();
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                v = s[st..i];
                k = c == '@' ? K.Var : K.Id;
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i + 1 < n && (s[i] == 'e' || s[i] == 'E') && (char.IsDigit(s[i + 1]) || (s[i + 1] is '-' or '+' && i + 2 < n && char.IsDigit(s[i + 2]))))
                    for (i += 2; i < n && char.IsDigit(s[i]); i++) { }
                v = s[st..i];
                k = K.Num;
            }
            else
            {
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                v = two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "+=" or "-=" ? two : c.ToString();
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
                if (At("TRAN") || At("TRANSACTION")) { p++; if (p < t.Count && t[p].K == K.Id && !Starts.Contains(t[p].S)) p++; return new Stmt { K = "NOP" }; }
                var block = new List<Stmt>();
                while (true)
                {
                    Skip(";");
                    if (p >= t.Count) throw Syntax();
                    if (At("END")) { p++; return new Stmt { K = "BLOCK", L = block }; }
                    block.Add(Statement());
                }
            case "IF":
            case "WHILE":
                p++;
                var cond = Until("IF");
                var s = new Stmt { K = u, T = cond, A = Statement() };
                if (u == "IF")
                {
                    int save = p;
                    Skip(";");
                    if (At("ELSE")) { p++; s.B = Statement(); } else p = save;
                }
                return s;
            case "DECLARE":
                p++;
                var vars = new List<(string, string, List<Tok>)>();
                while (true)
                {
                    if (p >= t.Count || t[p].K != K.Var) throw Syntax();
                    string name = t[p++].S;
                    if (At("AS")) p++;
                    string type = Type();
                    List<Tok> init = null;
                    if (At("=")) { p++; init = Until("SET", true); }
                    vars.Add((name, type, init));
                    if (!At(",")) break;
                    p++;
                }
                return new Stmt { K = "DECLARE", V = vars };
            case "SET":
                p++;
                if (p + 1 < t.Count && t[p].K == K.Var && t[p + 1].K == K.Op && (t[p + 1].S is "=" or "+=" or "-="))
                {
                    var st = new Stmt { K = "SET", N = t[p].S, B = new Stmt { K = t[p + 1].S } };
                    p += 2;
                    st.T = Until("SET");
                    return st;
                }
                p--;
                var opt = Until("SET");
                return new Stmt { K = "OPT", T = opt };
            case "SELECT":
                if (p + 2 < t.Count && t[p + 1].K == K.Var && t[p + 2].Is("=")) return new Stmt { K = "SELVAR", T = Until("SELECT") };
                return new Stmt { K = "SQL", T = Until("SELECT") };
            case "EXEC":
            case "EXECUTE":
                p++;
                if (At("("))
                {
                    int close = Close(t, p);
                    var e = t.GetRange(p + 1, close - p - 1);
                    p = close + 1;
                    return new Stmt { K = "EXECSTR", T = e };
                }
                return Exec();
            case "RETURN":
                p++;
                if (p < t.Count && (t[p].K is K.Num or K.Var || t[p].Is("(") || t[p].Is("-"))) Until("RETURN");
                return new Stmt { K = "RETURN" };
            case "BREAK":
            case "CONTINUE":
                p++;
                return new Stmt { K = u };
            case "PRINT":
                p++;
                Until("PRINT");
                return new Stmt { K = "NOP" };
            case "COMMIT":
            case "ROLLBACK":
                p++;
                if (At("TRAN") || At("TRANSACTION")) p++;
                return new Stmt { K = "NOP" };
            case "RAISERROR":
                p++;
                return new Stmt { K = "RAISERROR", T = Until("RAISERROR") };
            case "CREATE":
            case "ALTER":
                int q = p + 1;
                if (q + 1 < t.Count && t[q].Is("OR") && t[q + 1].Is("ALTER")) q += 2;
                if (q < t.Count && (t[q].Is("PROC") || t[q].Is("PROCEDURE"))) return Proc(q + 1);
                return new Stmt { K = "SQL", T = Until(u) };
            case "INSERT":
            case "UPDATE":
            case "DELETE":
            case "DROP":
            case "TRUNCATE":
            case "WITH":
                return new Stmt { K = "SQL", T = Until(u) };
        }
        // A procedure named without EXEC at the start of a batch.
        if (first == 0 && (x.K == K.Id || x.K == K.QId)) return Exec();
        throw Syntax();
    }

    // The tokens of one statement (or condition) from p: up to a semicolon or, at depth 0, the keyword
    // that starts the next statement.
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
            if (u == null) continue;
            if (u == "CASE") { cases++; continue; }
            if (u == "END" && cases > 0) { cases--; continue; }
            if (u == "VALUES") seenSource = true;
            if (cases > 0 || p == st || !Starts.Contains(u)) continue;
            string prev = t[p - 1].U;
            if (prev == "ON" && u is "DELETE" or "UPDATE") continue;
            if (u == "SELECT" && (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" || (kind == "INSERT" && !seenSource))) { seenSource = true; continue; }
            if (u == "SET" && kind == "UPDATE" && !seenSet) { seenSet = true; continue; }
            if ((u == "ALTER" || u == "DROP") && p + 1 < t.Count && (t[p + 1].Is("COLUMN") || t[p + 1].Is("CONSTRAINT"))) continue;
            break;
        }
        return t.GetRange(st, p - st);
    }

    public static int Close(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            else if (t[i].Is(")") && --depth == 0) return i;
        }
        throw new Err(102, "Incorrect syntax near '('.");
    }

    string Type() => Tr.Type(t, ref p);

    // name [arg | @p = arg [OUTPUT]] [, ...]
    Stmt Exec()
    {
        string name = t[p++].S;
        while (At(".") && p + 1 < t.Count) { name = t[p + 1].S; p += 2; }
        var args = new List<(string, string, List<Tok>)>();
        if (p < t.Count && !At(";") && !(t[p].K == K.Id && Starts.Contains(t[p].S)))
            while (true)
            {
                string pname = null;
                if (p + 1 < t.Count && t[p].K == K.Var && t[p + 1].Is("=")) { pname = t[p].S; p += 2; }
                var e = Until("EXEC", true);
                string output = null;
                if (e.Count > 1 && (e[^1].Is("OUTPUT") || e[^1].Is("OUT"))) { output = "OUTPUT"; e.RemoveAt(e.Count - 1); }
                args.Add((pname, output, e));
                if (!At(",")) break;
                p++;
            }
        return new Stmt { K = "EXEC", N = name, V = args };
    }

    // CREATE/ALTER PROCEDURE name params AS body: the rest of the batch, kept as text.
    Stmt Proc(int q)
    {
        p = q;
        string name = t[p++].S;
        while (At(".") && p + 1 < t.Count) { name = t[p + 1].S; p += 2; }
        int ps = p, depth = 0;
        for (; p < t.Count; p++)
        {
            if (t[p].Is("(")) depth++;
            else if (t[p].Is(")")) depth--;
            else if (depth == 0 && t[p].Is("AS")) break;
        }
        if (p >= t.Count) throw Syntax();
        string pars = p > ps ? src[t[ps].P..t[p].P] : "";
        string body = src[t[p].E..];
        p = t.Count;
        return new Stmt { K = "PROC", N = name, V = new() { (pars, body, null) }, B = new Stmt { K = t[0].U } };
    }

    // A procedure's or sp_executesql's parameter list: @p type [= default] [OUTPUT], ...
    public static List<(string Name, string Type, List<Tok> Default, bool Output)> Params(string s)
    {
        var ps = new Parser(s);
        var r = new List<(string, string, List<Tok>, bool)>();
        if (ps.At("(") && ps.t.Count > 0 && ps.t[^1].Is(")")) { ps.t.RemoveAt(ps.t.Count - 1); ps.p++; }
        while (ps.p < ps.t.Count && ps.t[ps.p].K == K.Var)
        {
            string name = ps.t[ps.p++].S;
            if (ps.At("AS")) ps.p++;
            string type = ps.Type();
            if (ps.At("VARYING")) ps.p++;
            List<Tok> def = null;
            bool output = false;
            if (ps.At("=")) { ps.p++; def = ps.Until("SET", true); if (def.Count > 1 && (def[^1].Is("OUTPUT") || def[^1].Is("OUT"))) { def.RemoveAt(def.Count - 1); output = true; } }
            while (ps.At("OUTPUT") || ps.At("OUT") || ps.At("READONLY")) { output |= !ps.At("READONLY"); ps.p++; }
            r.Add((name, type, def, output));
            if (!ps.At(",")) break;
            ps.p++;
        }
        return r;
    }
}
