// Stands in for Microsoft SQL Server. "serve" listens on 127.0.0.1:1433 (TDS); "load <database> <file.sql>"
// runs a T-SQL file into a database through the same engine, split on GO lines as sqlcmd does.
using System.Text.RegularExpressions;

if (args.Length == 1 && args[0] == "serve")
{
    Tds.Serve(1433);
}
else if (args.Length == 3 && args[0] == "load")
{
    var session = new Session(args[1]);
    var batches = Regex.Split(File.ReadAllText(args[2]), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    for (int i = 0; i < batches.Length; i++)
    {
        if (batches[i].Trim() == "") continue;
        try { session.Batch(batches[i], new Scope()); }
        catch (Err e)
        {
            Console.Error.WriteLine($"{args[2]}: batch {i + 1}: Msg {e.Number}, Level 16{(e.Proc != null ? ", Procedure " + e.Proc : "")}: {e.Message}");
            return 1;
        }
    }
}
else
{
    Console.Error.WriteLine("usage: sqlserver serve | sqlserver load <database> <file.sql>");
    return 2;
}
return 0;
