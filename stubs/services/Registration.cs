// Stands in for the maker's registration server: it holds no registrations, so it refuses every
// copy that asks (Status "0"), as the real server does for an unregistered copy.
using System.Net;
using System.Text;
using System.Text.Json;

static class Registration
{
    // GET /registration/?company=...&version=...; answers JSON.
    public static void Handle(HttpListenerContext context)
    {
        var company = context.Request.QueryString["company"];
        var answer = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["Status"] = "0",
            ["Message"] = $"No registration found for {company}."
        });
        Console.WriteLine($"registration {company} {context.Request.QueryString["version"]}: refused");
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
    }
}
