<%@ Page Language="C#" AutoEventWireup="true" CodeFile="OpenCashDrawerReport.aspx.cs" Inherits="_OpenCashDrawerReport" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Open Cash Drawer Report</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>Shop: <asp:DropDownList ID="ddlAllShop" runat="server" /></p>
        <p>
            <asp:RadioButton ID="rbDaily" runat="server" GroupName="reportType" Text="Daily" />
            <asp:DropDownList ID="ddlDayOfDaily" runat="server" />
            <asp:DropDownList ID="ddlMonthOfDaily" runat="server" />
            <asp:DropDownList ID="ddlYearOfDaily" runat="server" />
        </p>
        <p>
            <asp:RadioButton ID="rbMonthly" runat="server" GroupName="reportType" Text="Monthly" />
            <asp:DropDownList ID="ddlMonthOfMonthly" runat="server" />
            <asp:DropDownList ID="ddlYearOfMonthly" runat="server" />
        </p>
        <p>
            <asp:RadioButton ID="rbPeriod" runat="server" GroupName="reportType" Text="Period" />
            <asp:DropDownList ID="ddlBeganDayPeriod" runat="server" />
            <asp:DropDownList ID="ddlBeganMonthPeriod" runat="server" />
            <asp:DropDownList ID="ddlBeganYearPeriod" runat="server" />
            to
            <asp:DropDownList ID="ddlFinishedDayPeriod" runat="server" />
            <asp:DropDownList ID="ddlFinishedMonthPeriod" runat="server" />
            <asp:DropDownList ID="ddlFinishedYearPeriod" runat="server" />
        </p>
        <p>
            <asp:Button ID="btnGenerateReport" runat="server" Text="Generate Report" OnClick="btnGenerateReport_Click" />
            <asp:Button ID="exportPrint" runat="server" Text="Print" OnClick="exportPrint_Click" />
            <asp:Button ID="exportExcel" runat="server" Text="Export to Excel" OnClick="exportExcel_Click" />
        </p>
        <div id="tableHTML" runat="server"></div>
    </form>
</body>
</html>
