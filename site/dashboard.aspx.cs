/*
 * Fills a dashboard page with four grids from stored procedures, keyed by the agent name and PID
 * held in session. The grids are bound once, on the first request. Later, the refresh button
 * rebinds only the dial grid, and each audio button saves its own values into session.
 */
using System;
using System.Data;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

public partial class Dashboard : MyDataPage
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // The grids are bound only on a first request with an agent name in session, so postbacks
        // do not run the queries again.
        if (!Page.IsPostBack && (Session["Agent_Name"] != null))
        {
            // Single quotes in the name are doubled so that a value like a'b stays inside the
            // quoted string literal.
            DataTable dt = FunctionClassObj.GetData("exec GET_QA_DASHBOARD '" + Session["Agent_Name"].ToString().Replace("'", "''") + "' ");
            grdDashboard.DataSource = dt;
            grdDashboard.DataBind();
            DataTable dt1 = FunctionClassObj.GetData("exec get_QA_Dashboard_Month '" + Session["Agent_Name"].ToString().Replace("'", "''") + "' ");
            grdDashboard1.DataSource = dt1;
            grdDashboard1.DataBind();
            DataTable dt2 = FunctionClassObj.GetData("exec get_QA_Dashboard_week '" + Session["Agent_Name"].ToString().Replace("'", "''") + "' ");
            grdDashboard2.DataSource = dt2;
            grdDashboard2.DataBind();
            // Convert.ToString turns a missing PID or name into an empty string rather than
            // throwing, as ToString on null would.
            gvAgentDial.DataSource = FunctionClassObj.GetData("exec QA_AgentDashboard '" + Convert.ToString(Session["PID"]).Replace("'", "''") + "','" + Convert.ToString(Session["Agent_Name"]).Replace("'", "''") + "'");
            gvAgentDial.DataBind();
        }
    }
    protected void lnkAudio_Click(object sender, EventArgs e)
    {
        // The cast throws InvalidCastException if the sender is not a Button.
        Button button = (Button)sender;
        // The phone number travels in the button's ToolTip, and the row key travels in its
        // CommandArgument.
        Session["Phone_No"] = button.ToolTip;
        Session["SrNo"] = button.CommandArgument;
    }
    protected void btnRefresh_Click(object sender, EventArgs e)
    {
        // Only the dial grid is rebound. It sits in the UpdatePanel, so the score grids stay as
        // they are. Without an agent in session it binds empty.
        gvAgentDial.DataSource = FunctionClassObj.GetData("exec QA_AgentDashboard '" + Convert.ToString(Session["PID"]).Replace("'", "''") + "','" + Convert.ToString(Session["Agent_Name"]).Replace("'", "''") + "'");
        gvAgentDial.DataBind();
    }
}
