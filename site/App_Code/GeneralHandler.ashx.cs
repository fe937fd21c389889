/*
 * Gathers unrelated web helpers: reading the client address inside a page, mapping SignalR when
 * OWIN starts up, and flattening sorted request parameters into a string of key=value pairs joined
 * by ampersands.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Web.Security;
using System.Security.Cryptography;
using System.Configuration;
using Newtonsoft.Json;
using Owin;

public class GetIPAddress : System.Web.UI.Page
{

    public string MyIPAddress()
    {
        // Takes the address from the connection's server variable rather than from any forwarded
        // header.
        return Request.ServerVariables["remote_addr"].ToString();
    }
}


public class Startup
{
    public void Configuration(Owin.IAppBuilder app)
    {
        app.MapSignalR();
    }
}

public static class Extention
{
    public static string ToWebString(this SortedDictionary<string, string> reqParam)
    {
        var returnValue = "";
        if (reqParam == null)
        {
            return returnValue;
        }

        // Pairs come out in key order and are not URL-encoded, so {b=2, a=1} gives a=1&b=2; a null
        // or empty dictionary gives an empty string.
        foreach (var val in reqParam)
        {
            if (returnValue == "")
            {
                returnValue = val.Key + "=" + val.Value;
            }
            else
            {
                returnValue += "&" + val.Key + "=" + val.Value;
            }
        }
        return returnValue;
    }
}

//Enum Of Http Method
public enum Method
{
    POST,
    GET,
    PUT,
    DELETE
}
