// Stands in for AjaxControlToolkit's TabContainer: shows its TabPanels as simple tabs, the first one open.
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    [ParseChildren(false), PersistChildren(true)]
    public class TabContainer : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            List<TabPanel> tabs = new List<TabPanel>();
            foreach (Control c in Controls)
                if (c is TabPanel && c.Visible) tabs.Add((TabPanel)c);

            writer.Write("<div id=\"" + ClientID + "\"><div>");
            for (int i = 0; i < tabs.Count; i++)
                writer.Write("<a href=\"#\" onclick=\"var p=this.parentNode.parentNode.children;for(var j=1;j<p.length;j++)p[j].style.display=(j==" + (i + 1) + ")?'':'none';return false;\">" + HttpUtility.HtmlEncode(tabs[i].HeaderText) + "</a> ");
            writer.Write("</div>");
            for (int i = 0; i < tabs.Count; i++)
            {
                // The first visible tab always opens and a tab chosen by click is forgotten on
                // postback, unlike the toolkit's ActiveTabIndex.
                writer.Write("<div id=\"" + tabs[i].ClientID + "\"" + (i == 0 ? "" : " style=\"display:none\"") + ">");
                tabs[i].RenderControl(writer);
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }
    }
}
