<%@ Page Language="C#" AutoEventWireup="true" Inherits="Qa_Default2" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>QA reports</title>
    <style type="text/css">
        table.report { border-collapse: collapse; margin: 10px 0; }
        table.report td, table.report th { border: 1px solid #999; padding: 2px 6px; }
    </style>
    <script type="text/javascript">
        // Calls a page method of this page; its answer {"d": "..."} carries the JSON text of {message, data}.
        function callMethod(name, args) {
            return fetch('report.aspx/' + name, {
                method: 'POST', credentials: 'same-origin',
                headers: { 'Content-Type': 'application/json; charset=utf-8' },
                body: JSON.stringify(args || {})
            }).then(function (r) { return r.json(); }).then(function (r) { return JSON.parse(r.d); });
        }
        function fillList(id, rows, valueColumn, textColumn) {
            var list = document.getElementById(id);
            list.options.length = 0;
            list.add(new Option('--Select--', ''));
            (rows || []).forEach(function (row) { list.add(new Option(row[textColumn], row[valueColumn])); });
        }
        function value(id) { return document.getElementById(id).value; }
        function showMessage(text) { document.getElementById('result').textContent = text; }

        window.addEventListener('load', function () {
            callMethod('BindDropdown').then(function (r) {
                var t = r.data || {};
                fillList('ddlQAName', t.Table, 'Auditor_Name', 'Auditor_Name');
                fillList('ddlTLName', t.Table1, 'TLName', 'TLName');
                fillList('ddlAgentName', t.Table2, 'Agent_Name', 'Agent_Name');
                fillList('ddlProcess', t.Table3, 'Process_Id', 'process_name');
                if (r.message != '101') showMessage(r.message);
            }).catch(function (e) { showMessage('Error: ' + e); });
        });

        function showReport() {
            showMessage('Loading...');
            callMethod('FetchReport', {
                tlid: value('ddlTLName'), agentid: value('ddlAgentName'), qaid: value('ddlQAName'),
                from: value('txtFromDate'), to: value('txtToDate'), reporttype: value('reporttype'), Process_id: value('ddlProcess')
            }).then(function (r) {
                var result = document.getElementById('result');
                result.textContent = '';
                if (r.message != '101') { showMessage(r.message); return; }
                for (var name in r.data) {
                    var rows = r.data[name], table = document.createElement('table');
                    table.className = 'report';
                    if (rows.length == 0) { table.insertRow().insertCell().textContent = 'No rows'; }
                    else {
                        var head = table.insertRow();
                        Object.keys(rows[0]).forEach(function (c) { var th = document.createElement('th'); th.textContent = c; head.appendChild(th); });
                        rows.forEach(function (row) {
                            var tr = table.insertRow();
                            Object.keys(rows[0]).forEach(function (c) { tr.insertCell().textContent = row[c] == null ? '' : row[c]; });
                        });
                    }
                    result.appendChild(table);
                }
            }).catch(function (e) { showMessage('Error: ' + e); });
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <p>
            Process <asp:DropDownList ID="ddlProcess" runat="server" />
            QA <asp:DropDownList ID="ddlQAName" runat="server" />
            Team lead <asp:DropDownList ID="ddlTLName" runat="server" />
            Agent <asp:DropDownList ID="ddlAgentName" runat="server" />
        </p>
        <p>
            From <asp:TextBox ID="txtFromDate" runat="server" placeholder="yyyy-mm-dd" />
            To <asp:TextBox ID="txtToDate" runat="server" placeholder="yyyy-mm-dd" />
            Report
            <select id="reporttype">
                <option value="AgentWise">Agent wise</option>
                <option value="AgentWiseDetail">Agent wise detail</option>
                <option value="DefectAnalysis">Defect analysis</option>
                <option value="FTRStatus">FTR status</option>
                <option value="TeamWiseScore">Team wise score</option>
                <option value="SaleWise">Sale wise</option>
                <option value="Performers">Performers</option>
                <option value="DQR">DQR</option>
                <option value="QAWise">QA wise</option>
                <option value="TLWise">TL wise</option>
            </select>
            <input type="button" value="Show" onclick="showReport()" />
        </p>
        <asp:Label ID="lblCurrentPosition" runat="server" />
        <asp:Label ID="lblRowId" runat="server" />
        <asp:Label ID="lblMode" runat="server" />
        <asp:Label ID="lblAddRight" runat="server" />
        <asp:Label ID="lblEditRight" runat="server" />
        <asp:Label ID="lblDelRight" runat="server" />
        <div id="result"></div>
    </form>
</body>
</html>
