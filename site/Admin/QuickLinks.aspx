<%@ Page Language="C#" AutoEventWireup="true" Inherits="Admin_QuickLinks" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Database utilisation</title>
</head>
<body>
    <form id="form1" runat="server">
        <ajaxToolkit:TabContainer ID="TabContainer1" runat="server">
            <ajaxToolkit:TabPanel ID="TabPanel1" runat="server" HeaderText="Database">
                <ContentTemplate>
                    <asp:GridView ID="gvdbStatus" runat="server" />
                </ContentTemplate>
            </ajaxToolkit:TabPanel>
            <ajaxToolkit:TabPanel ID="TabPanel2" runat="server" HeaderText="Tables">
                <ContentTemplate>
                    <asp:GridView ID="gvtablewise" runat="server" />
                </ContentTemplate>
            </ajaxToolkit:TabPanel>
            <ajaxToolkit:TabPanel ID="TabPanel3" runat="server" HeaderText="Indexes">
                <ContentTemplate>
                    <asp:GridView ID="gvindexstatus" runat="server" />
                </ContentTemplate>
            </ajaxToolkit:TabPanel>
        </ajaxToolkit:TabContainer>
    </form>
</body>
</html>
