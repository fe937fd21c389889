public partial class Admin_QuickLinks
{
    protected global::System.Web.UI.WebControls.GridView gvdbStatus;

    protected global::AjaxControlToolkit.TabPanel TabPanel1;

    protected global::System.Web.UI.WebControls.GridView gvtablewise;

    protected global::AjaxControlToolkit.TabPanel TabPanel2;

    protected global::System.Web.UI.WebControls.GridView gvindexstatus;

    protected global::AjaxControlToolkit.TabPanel TabPanel3;

    protected global::AjaxControlToolkit.TabContainer TabContainer1;
}
