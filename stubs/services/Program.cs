// Stand-ins for the outside services the site talks to, on 127.0.0.1 only: one HTTP listener
// (port 8091) for the EasyGo IVR API (/easygo/), the PhoneOn SMS gateway (/phoneon/) and the
// maker's registration server (/registration/), and the Asterisk manager socket (port 5039).
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:8091/");
listener.Start();
Asterisk.Start(5039);
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() =>
    {
        var path = context.Request.Url.AbsolutePath.ToLowerInvariant();
        try
        {
            if (path.StartsWith("/easygo/")) EasyGo.Handle(context);
            else if (path.StartsWith("/phoneon/")) PhoneOn.Handle(context);
            else if (path.StartsWith("/registration/")) Registration.Handle(context);
            else context.Response.StatusCode = 404;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            context.Response.StatusCode = 500;
        }
        context.Response.Close();
    });
}
