using System.Net;

static class Registration
{
    public static void Handle(HttpListenerContext context) { context.Response.StatusCode = 501; }
}
