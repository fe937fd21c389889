using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web;

/// <summary>
/// The EasyGo IVR's HTTP API (appSettings EasyGoIVR): logs an agent's extension in to or out of
/// the IVR.
/// </summary>
public class easygoivr
{
    /// <summary>
    /// Sends the action ("login"/"logout") for the extension, campaign and process; returns the
    /// IVR's answer ("success", "Already Login", ...) or the error's message.
    /// </summary>
    public string CallEasyGoIVRAPI(string Extention, string CampaignName, string Action, string Pid)
    {
        SortedDictionary<string, string> reqParam = new SortedDictionary<string, string>();
        reqParam.Add("action", HttpUtility.UrlEncode(Action));
        reqParam.Add("campaign", HttpUtility.UrlEncode(CampaignName));
        reqParam.Add("extension", HttpUtility.UrlEncode(Extention));
        reqParam.Add("process", HttpUtility.UrlEncode(Pid));
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["EasyGoIVR"] + "?" + reqParam.ToWebString());
            request.Method = Method.GET.ToString();
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}

