// Stands in for AjaxControlToolkit's TabPanel: one tab of a TabContainer, its ContentTemplate instantiated once.
using System;
using System.ComponentModel;
using System.Web.UI;

namespace AjaxControlToolkit
{
    [ParseChildren(true)]
    public class TabPanel : Control
    {
        public string HeaderText { get; set; }

        [Browsable(false), PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(TabPanel)), TemplateInstance(TemplateInstance.Single)]
        public ITemplate ContentTemplate { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (ContentTemplate != null) ContentTemplate.InstantiateIn(this);
        }
    }
}
