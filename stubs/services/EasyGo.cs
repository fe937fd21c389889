using System.Net;

static class EasyGo
{
    public static void Handle(HttpListenerContext context) { context.Response.StatusCode = 501; }
}
