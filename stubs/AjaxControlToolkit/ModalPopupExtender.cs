// Stands in for AjaxControlToolkit's ModalPopupExtender: its popup is hidden unless Show() ran in this request or the target is clicked.
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    public class ModalPopupExtender : Control
    {
        bool shown;

        public string TargetControlID { get; set; }
        public string PopupControlID { get; set; }

        public void Show() { shown = true; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Control popup = NamingContainer.FindControl(PopupControlID);
            CssStyleCollection style = popup is WebControl ? ((WebControl)popup).Style : ((HtmlControl)popup).Style;
            if (shown) style.Remove("display");
            else style["display"] = "none";
        }

        protected override void Render(HtmlTextWriter writer)
        {
            Control target = NamingContainer.FindControl(TargetControlID);
            Control popup = NamingContainer.FindControl(PopupControlID);
            if (target == null) return;
            // Clicking the target only unhides the popup; the toolkit also centres it over a modal
            // background that covers the page.
            writer.Write("<script type=\"text/javascript\">document.getElementById('" + target.ClientID + "').onclick=function(){document.getElementById('" + popup.ClientID + "').style.display='';return false;};</script>");
        }
    }
}
