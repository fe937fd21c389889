/*
 * Page_Load handles a request that asks for one SMS to be sent, and does nothing unless the query
 * string carries PhoneNo, SMS, CDate and CTime. The SMS value picks the payload: "11" and "5" are
 * template jobs whose params1 block is filled here, and any other value is sent as the message
 * text itself. An XML job carrying UserName and APIPwd is POSTed to the URL in the PhoneOnUrl app
 * setting, and SUCCESS or FAIL is written back. Whatever text came back, or the exception message,
 * is kept in output and always inserted into PhoneOn_SMS_Log with the phone number.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net;
using System.Security;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

public class Evladex_phoneonsmsapi : System.Web.UI.Page
{
    
    /// <summary>
    /// UserName and APIPwd are sent as the UserID and password elements of every job, template or
    /// generic.
    /// </summary>
    string UserName = "YOUR_PHONON_USER"; // UserName for PhoneOn
    string APIPwd = "YOUR_PHONON_API_PASSWORD"; // APIPassword for PhoneOn
    /// <summary>
    /// Used only in the finally block, to write the log row.
    /// </summary>
    FunctionClass FunctionClassObj = new FunctionClass();

    protected void Page_Load(object sender, EventArgs e)
    {
        // output is the logged text: the gateway body on success, the error body, or an exception
        // message; it stays empty when a WebException has no response.
        string output = "";
        // Left empty in the generic branch, so that job is sent with an empty params element.
        string params1 = "";
        // XML still being empty inside the try is the signal that one of the two template cases
        // was chosen.
        string XML = "";
        
        // PhoneNo, SMS, CDate and CTime are 4 required fields for sending sms from our system 
        if (Request.QueryString["PhoneNo"] != null && Request.QueryString["SMS"] != null && Request.QueryString["CDate"] != null && Request.QueryString["CTime"] != null)
        {
            #region fastConfirm
            // fastConfirm case implementation  
            if (Request.QueryString["SMS"] == "11")
            {
                // Template "11" sends one fixed parameter; CDate and CTime are not placed in this
                // job.
                params1 = @"<paraID>1</paraID>
                          <paraValue>011-55501234</paraValue>";
                               
            }
            #endregion

            #region CallToPatient
            // CallToPatient case implementation
            else if (Request.QueryString["SMS"] == "5")
            {
                // Template "5" passes CDate as parameter 1, run through SecurityElement.Escape so
                // characters such as < or & cannot break the XML; CTime is only checked for
                // presence.
                params1 = @"<paraID>1</paraID>
                          <paraValue>" + SecurityElement.Escape(Request.QueryString["CDate"]) + @"</paraValue>";           
            }
            #endregion

            else
            {
                // Other cases implementation that are generic.
                // The XML String is placed in out standard format below,

                XML = @"<Root>
                        <User>
                            <UserID>" + UserName + @"</UserID>
                            <password>" + APIPwd + @"</password>
                        </User>
                        <Job>
                            <JDF1></JDF1>
                            <JDF2></JDF2>
                            <NDNCScrub>Y</NDNCScrub>
                            <IgnoreDuplicates></IgnoreDuplicates>
                            <Message>" + HttpUtility.UrlEncode(Request.QueryString["SMS"]) + @"</Message>
                            <StartTime></StartTime>
                       <SMS>
                            <PhoneNo>" + SecurityElement.Escape(Request.QueryString["PhoneNo"]) + @"</PhoneNo>
                            <UDF1></UDF1>
                            <UDF2></UDF2>
                            <params>
                            " + params1 + @"
                            </params>
                       </SMS>
                       </Job></Root>";

            }
            // End Else Condition

            try
            {
                #region Xml Creator
                // The generic branch has already filled XML, putting the SMS text through
                // UrlEncode, so for example "Hi there" is sent as "Hi+there".
                if (XML == "") // If code enters here , one of the above template cases was entered i.e It is Call to patient or fastconfirm  
                {
                    // Unlike the generic job, the SMS value goes into TemplateID, and NDNCScrub
                    // and IgnoreDuplicates are both N; UrlEncode leaves digits such as 5 or 11
                    // unchanged.
                    XML = @"<Root>
                        <User>
                            <UserID>" + UserName + @"</UserID>
                            <password>" + APIPwd + @"</password>
                        </User>
                        <Job>
                            <JDF1></JDF1>
                            <JDF2></JDF2>
                            <NDNCScrub>N</NDNCScrub>
                            <IgnoreDuplicates>N</IgnoreDuplicates>
                            <TemplateID>" + HttpUtility.UrlEncode(Request.QueryString["SMS"]) + @"</TemplateID>
                            <StartTime></StartTime>
                       <SMS>
                            <PhoneNo>" + SecurityElement.Escape(Request.QueryString["PhoneNo"]) + @"</PhoneNo>
                            <UDF1></UDF1>
                            <UDF2></UDF2>
                            <params>
                            " + params1 + @"
                            </params>
                       </SMS>
                       </Job></Root>";
                }
                #endregion

                #region PhononApi Implementation
                ///SSL and TLS protocols in System.Net.SecurityProtocolType can be used to specify the secure communication channel for HttpWebRequest class in C#.
                ///SSL 3 and TLS 1.0 protocol, but TLS 1.1 and 1.2 were added in .NET 4.5 
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls
                                                        | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // If the PhoneOnUrl setting is missing, Create throws, and the general catch
                    // writes FAIL and logs the exception message.
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["PhoneOnUrl"]);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/xml";

                    // The body must be fully written and the stream closed before GetResponse,
                    // which sends the request and waits for the reply.
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(XML);
                        streamWriter.Close();
                    }
                    // A non-success HTTP status makes GetResponse throw a WebException, so
                    // execution reaches SUCCESS only after a success status.
                    var httpResponse = httpWebRequest.GetResponse();
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        output = streamReader.ReadToEnd();
                    }

                    // SUCCESS reflects only the HTTP exchange; the gateway's reply body is not
                    // examined, only stored in output for the log.
                    Response.Write("SUCCESS"); // If Message is sucessfully send i.e Request code goes well then we send the success , we log the response of the message . If it goes wrong ,  
                #endregion
                // If The request failed we keep the error response and log that . 
                #region Try Catch
            }
                catch (WebException webex)
                {
                    // Response is null when no HTTP reply arrived at all, for instance on a
                    // timeout, and output then stays empty.
                    if (webex.Response != null)
                    {
                        using (var httpResponse = (HttpWebResponse)webex.Response)
                        {
                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                output = streamReader.ReadToEnd();
                            }
                        }
                    }
                    Response.Write("FAIL");
                }
                catch (Exception ex)
                {

                    // Any other failure, including the missing URL case, logs just the exception
                    // message.
                    output = ex.Message;
                    Response.Write("FAIL");

                }
                finally // We finally log the request in the Phoneon_SMS DB and insert the values.
                {
                    // Runs after every path through the try, both FAIL cases included; single
                    // quotes are doubled so that a value like 98'76 stays one string literal in
                    // the statement.
                    FunctionClassObj.ExecuteCommand("INSERT INTO PhoneOn_SMS_Log(Phone_No,Response)VALUES('" + Request.QueryString["PhoneNo"].Replace("'", "''") + "','" + output.Replace("'", "''") + "')");
                }
            #endregion
            }
        }
    }
