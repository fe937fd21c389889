using System.Net;

static class PhoneOn
{
    public static void Handle(HttpListenerContext context) { context.Response.StatusCode = 501; }
}
