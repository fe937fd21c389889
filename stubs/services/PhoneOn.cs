// Stands in for the PhoneOn SMS gateway (BulkSMS/XMLSend): takes the posted job XML, checks it, answers with the phone number and a job id.
using System.Net;
using System.Security;
using System.Xml;

static class PhoneOn
{
    static int lastJobId;

    public static void Handle(HttpListenerContext context)
    {
        string reason = null, phoneNo = null;
        var doc = new XmlDocument();
        try
        {
            using (var reader = new StreamReader(context.Request.InputStream)) doc.LoadXml(reader.ReadToEnd());
        }
        catch (XmlException ex) { reason = "XML not well-formed: " + ex.Message; }
        if (reason == null)
        {
            if (context.Request.HttpMethod != "POST") reason = "POST required";
            else if (Text(doc, "/Root/User/UserID") == "" || Text(doc, "/Root/User/password") == "") reason = "UserID and password required";
            else if (doc.SelectSingleNode("/Root/Job") == null) reason = "Job required";
            else if (Text(doc, "/Root/Job/Message") == "" && Text(doc, "/Root/Job/TemplateID") == "") reason = "Message or TemplateID required";
            else if ((phoneNo = Text(doc, "/Root/Job/SMS/PhoneNo")) == "") reason = "SMS/PhoneNo required";
        }
        string answer;
        if (reason != null)
        {
            context.Response.StatusCode = 400;
            answer = "<Response><Status>ERROR</Status><Reason>" + SecurityElement.Escape(reason) + "</Reason></Response>";
        }
        else
        {
            answer = "<Response><Status>OK</Status><JobID>" + Interlocked.Increment(ref lastJobId) + "</JobID><PhoneNo>" + SecurityElement.Escape(phoneNo) + "</PhoneNo></Response>";
        }
        context.Response.ContentType = "application/xml";
        using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write(answer);
    }

    static string Text(XmlDocument doc, string path)
    {
        var node = doc.SelectSingleNode(path);
        return node == null ? "" : node.InnerText.Trim();
    }
}
