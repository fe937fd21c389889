// Stands in for the EasyGo IVR's HTTP API: it logs agents' extensions in to and out of the IVR,
// keeping which extensions are logged in.
using System.Net;
using System.Text;

static class EasyGo
{
    static readonly HashSet<string> loggedIn = new();

    // GET /easygo/?action=login|logout&campaign=...&extension=...&process=...; answers in plain text.
    public static void Handle(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        string action = query["action"], extension = query["extension"], answer;
        lock (loggedIn)
        {
            if (string.IsNullOrEmpty(extension)) answer = "extension is required";
            else if (action == "login" && string.IsNullOrEmpty(query["campaign"])) answer = "campaign is required";
            else if (action == "login") answer = loggedIn.Add(extension) ? "success" : "Already Login";
            else if (action == "logout") answer = loggedIn.Remove(extension) ? "success" : "Not Login";
            else answer = "unknown action: " + action;
        }
        Console.WriteLine($"easygo {action} {extension} {query["campaign"]} {query["process"]}: {answer}");
        context.Response.ContentType = "text/plain";
        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
    }
}
