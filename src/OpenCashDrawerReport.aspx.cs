/*
 * Builds an HTML report, titled "Open Cash Drawer Report", of history records with one fixed
 * function id for a chosen product level, covering a single day, a calendar month or a date range.
 * On first load it fills the shop list from the database and fills every day, month and year
 * drop-down, preselecting today's date. On a generate click the chosen mode turns the drop-downs
 * into start and end date strings and checks that the chosen day exists in its month. queryData
 * then runs a parameterised query, and printHTML renders the rows into the tableHTML element. A
 * heading and the table share one StringBuilder field, which is also kept in session, and the
 * print and Excel buttons reuse what tableHTML holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;
using System.IO;
using System.Text;

public partial class _OpenCashDrawerReport : System.Web.UI.Page
{

    /// <summary>
    /// Replaced in Page_Load by the connection CDBUtil returns, so every query and Page_Unload use
    /// that one.
    /// </summary>
    MySqlConnection sqlConn = new MySqlConnection();
    CDBUtil objDB = new CDBUtil();
    /// <summary>
    /// Per-request buffer: strHtml appends the heading first and printHTML appends the table. Only
    /// printHTML copies the buffer to the page, so a heading written before a failed date check is
    /// never shown.
    /// </summary>
    StringBuilder strBuild = new StringBuilder();

    protected void Page_Load(object sender, EventArgs e)
    {
        
         // A connection is set up on every request, postbacks included, because the report query
         // runs on a postback. Page_Unload closes it.
         sqlConn = objDB.EstablishConnection();

        // The lists are built only once; on postbacks their items and selections come back from
        // view state, and rebuilding would duplicate the items.
        if (!IsPostBack)
        {
            showMenu();
        }
    }

    public void showMenu()
    {
        DataTable dtb = new DataTable();
        string strQuery;
        // Level 1 is left out of the shop list. Its text is the level name and its value is the id
        // later passed to queryData as @productLevelId.
        strQuery = "SELECT * FROM productLevel WHERE ProductLevelID != 1";

        dtb = objDB.List(strQuery, sqlConn);
        ddlAllShop.DataTextField = "ProductLevelName";
        ddlAllShop.DataValueField = "ProductLevelID";
        ddlAllShop.DataSource = dtb;
        ddlAllShop.DataBind();
        // The drop-downs below are filled independently, so their order does not matter. Each
        // preselects today's day, month or year, which requires that value to be among its items.
        rbDaily.Checked = true;
        dayOfDailyLoop();
        dayOfBeganPeriodLoop();
        dayOfFinishedPeriodLoop();
        monthListDaily();
        monthListMonthly();
        monthListBeganPeriod();
        monthListFinishedPeriod();
        yearOfDailyLoop();
        yearOfMonthlyLoop();
        yearOfBeginPeriodLoop();
        yearOfFinishedPeriodLoop();

    }
    protected void btnGenerateReport_Click(object sender, EventArgs e)
    {
        if (rbDaily.Checked == true)
        {
            String dateDaily;
            // Values are unpadded numbers, so 5 March 2024 gives "2024-3-5". The same string is
            // passed as both ends of the range, and queryData widens it to 00:00:00 to 23:59:59 of
            // that day.
            dateDaily = ddlYearOfDaily.SelectedValue.ToString() + '-' + ddlMonthOfDaily.SelectedValue.ToString() + '-' + ddlDayOfDaily.SelectedValue.ToString();

            String dateDailyForPrint;
            // Display text for the heading uses the item texts, so the month appears as its
            // culture-specific name, e.g. "5 March 2024".
            dateDailyForPrint = ddlDayOfDaily.SelectedItem.ToString() + ' ' + ddlMonthOfDaily.SelectedItem.ToString() + ' ' + ddlYearOfDaily.SelectedItem.ToString();

            // The heading goes into the buffer before queryData appends the table. If the day is
            // past the end of its month, an alert is shown and no table is produced.
            strHtml(Convert.ToString(ddlAllShop.SelectedItem), dateDailyForPrint);
            exceptionDateDaily(ddlAllShop.SelectedValue.ToString(), dateDaily, dateDaily);
        }
        else if (rbMonthly.Checked == true)
        {
            int monthOfMonthly;
            int yearOfMonthly;
            // Month and year values are plain numbers ("1" to "12", "2015" onward), so these
            // conversions succeed for any listed item.
            monthOfMonthly = Convert.ToInt32(ddlMonthOfMonthly.SelectedValue.ToString());
            yearOfMonthly = Convert.ToInt32(ddlYearOfMonthly.SelectedValue.ToString());
            string monthAndYear;
            monthAndYear = ddlMonthOfMonthly.SelectedItem.ToString() + ' ' + ddlYearOfMonthly.SelectedItem.ToString();

            strHtml(Convert.ToString(ddlAllShop.SelectedItem), monthAndYear);
            // No day-of-month check is needed here, because showDataMonthly derives both ends from
            // the month itself.
            showDataMonthly(ddlAllShop.SelectedValue.ToString(), monthOfMonthly, yearOfMonthly);

        }
        else if (rbPeriod.Checked == true)
        {
            string dateFrom;
            // Range ends are built the same unpadded way as the daily date. Nothing checks that
            // the start falls before the end; a reversed range just matches no rows in BETWEEN.
            dateFrom = ddlBeganYearPeriod.SelectedValue + "-" + ddlBeganMonthPeriod.SelectedValue + "-" + ddlBeganDayPeriod.SelectedValue;
            string dateTo;
            dateTo = ddlFinishedYearPeriod.SelectedValue + "-" + ddlFinishedMonthPeriod.SelectedValue + "-" + ddlFinishedDayPeriod.SelectedValue;

            string dateFromAndDateTo;
            dateFromAndDateTo = ddlBeganDayPeriod.SelectedItem.ToString() + ' ' + ddlBeganMonthPeriod.SelectedItem.ToString() + ' ' + ddlBeganYearPeriod.SelectedItem.ToString()
                                + " - " + ddlFinishedDayPeriod.SelectedItem.ToString() + ' ' + ddlFinishedMonthPeriod.SelectedItem.ToString() + ' ' + ddlFinishedYearPeriod.SelectedItem.ToString();
            strHtml(Convert.ToString(ddlAllShop.SelectedItem), dateFromAndDateTo);
            // The start day is checked first, then the end day, and the query runs only if both
            // exist.
            exceptionDateBeganPeriod(ddlAllShop.SelectedValue.ToString(), dateFrom, dateTo);
        }
    }
    void monthListFinishedPeriod()
    {
        for (int i = 1; i <= 12; i++)
        {
            // Item text is the month name in the current UI culture and the value is the month
            // number, e.g. text "March", value "3".
            ddlFinishedMonthPeriod.Items.Add(new ListItem(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(i), i.ToString()));
        }
        // DateTime.Month is unpadded, matching the item values "1" to "12".
        ddlFinishedMonthPeriod.SelectedValue = System.DateTime.Now.Month.ToString();
    }
    void monthListBeganPeriod()
    {
        for (int i = 1; i <= 12; i++)
        {
            ddlBeganMonthPeriod.Items.Add(new ListItem(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(i), i.ToString()));
        }
        ddlBeganMonthPeriod.SelectedValue = System.DateTime.Now.Month.ToString();
    }
    void monthListMonthly()
    {
        for (int i = 1; i <= 12; i++)
        {
            ddlMonthOfMonthly.Items.Add(new ListItem(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(i), i.ToString()));
        }
        ddlMonthOfMonthly.SelectedValue = System.DateTime.Now.Month.ToString();
    }
    void monthListDaily()
    {
        for (int i = 1; i <= 12; i++)
        {
            ddlMonthOfDaily.Items.Add(new ListItem(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(i), i.ToString()));
        }

        ddlMonthOfDaily.SelectedValue = System.DateTime.Now.Month.ToString();
    }
    public void yearOfFinishedPeriodLoop()
    {
        // Years 2015 to the current year sit at indexes 0, 1, 2 and so on in that order.
        for (int i = 2015; i <= System.DateTime.Now.Year; i++)
        {
            // Inserting at i - 2015 appends in ascending order, so the list runs from 2015 up to
            // the current year, with text and value both the year.
            ddlFinishedYearPeriod.Items.Insert(i - 2015, "" + i + "");
            ddlFinishedYearPeriod.Items[i - 2015].Value = "" + i + "";
        }
        // The current year is always the last item, so this selection always exists.
        ddlFinishedYearPeriod.SelectedValue = System.DateTime.Now.Year.ToString();
    }
    public void yearOfBeginPeriodLoop()
    {
        for (int i = 2015; i <= System.DateTime.Now.Year; i++)
        {
            ddlBeganYearPeriod.Items.Insert(i - 2015, "" + i + "");
            ddlBeganYearPeriod.Items[i - 2015].Value = "" + i + "";
        }

        ddlBeganYearPeriod.SelectedValue = System.DateTime.Now.Year.ToString();

    }

    public void yearOfMonthlyLoop()
    {
        for (int i = 2015; i <= System.DateTime.Now.Year; i++)
        {
            ddlYearOfMonthly.Items.Insert(i - 2015, "" + i + "");
            ddlYearOfMonthly.Items[i - 2015].Value = "" + i + "";
        }
        ddlYearOfMonthly.SelectedValue = System.DateTime.Now.Year.ToString();
    }
    public void yearOfDailyLoop()
    {
        for (int i = 2015; i <= System.DateTime.Now.Year; i++)
        {
            ddlYearOfDaily.Items.Insert(i - 2015, "" + i + "");
            ddlYearOfDaily.Items[i - 2015].Value = "" + i + "";
        }
        ddlYearOfDaily.SelectedValue = System.DateTime.Now.Year.ToString();
    }
    public void dayOfDailyLoop()
    {
        // Each day is inserted at index 0 while counting down from 31. The
        // list therefore ends in ascending order, 1 to 31.
        for (var i = 31; i >= 1; i--)
        {
            // The values are "1" to "31" for every month; days that do not exist in the chosen
            // month are rejected later by the exceptionDate methods.
            ddlDayOfDaily.Items.Insert(0, "" + i + "");
            ddlDayOfDaily.Items[0].Value = "" + i + "";
        }
        ddlDayOfDaily.SelectedValue = System.DateTime.Now.Day.ToString();
    }
    public void dayOfBeganPeriodLoop()
    {

        for (var i = 31; i >= 1; i--)
        {
            ddlBeganDayPeriod.Items.Insert(0, "" + i + "");
            ddlBeganDayPeriod.Items[0].Value = "" + i + "";
        }
        ddlBeganDayPeriod.SelectedValue = System.DateTime.Now.Day.ToString();
    }
    public void dayOfFinishedPeriodLoop()
    {

        for (var i = 31; i >= 1; i--)
        {
            ddlFinishedDayPeriod.Items.Insert(0, "" + i + "");
            ddlFinishedDayPeriod.Items[0].Value = "" + i + "";
        }
        ddlFinishedDayPeriod.SelectedValue = System.DateTime.Now.Day.ToString();
    }

    /// <summary>
    /// Second step of the period check, reached only after the start day passed.
    /// </summary>
    void exceptionDateFinishedPeriod(string indexid, string dateFrom, string dateTo)
    {
        int DaysInMonthFinishedPeriod;
        // DaysInMonth handles leap years: February 2024 gives 29 and February 2023 gives 28.
        DaysInMonthFinishedPeriod = System.DateTime.DaysInMonth(Convert.ToInt32(ddlFinishedYearPeriod.SelectedValue.ToString()), Convert.ToInt32(ddlFinishedMonthPeriod.SelectedValue.ToString()));

        // Example: day 30 with February 2024 gives 30 > 29, so an alert is written and no query
        // runs.
        if (Convert.ToInt32(ddlFinishedDayPeriod.SelectedValue.ToString()) > DaysInMonthFinishedPeriod)
        {
            exceptionData("No date in this month");
        }
        else
        {
            queryData(indexid, dateFrom, dateTo);
        }
    }

    /// <summary>
    /// The parameter named id carries the same product level id as indexid in the other checks.
    /// </summary>
    void exceptionDateBeganPeriod(string id, string dateFrom, string dateTo)
    {
        int DaysInMonthBeganPeriod;
        DaysInMonthBeganPeriod = System.DateTime.DaysInMonth(Convert.ToInt32(ddlBeganYearPeriod.SelectedValue.ToString()), Convert.ToInt32(ddlBeganMonthPeriod.SelectedValue.ToString()));

        if (Convert.ToInt32(ddlBeganDayPeriod.SelectedValue.ToString()) > DaysInMonthBeganPeriod)
        {

            exceptionData("No date in this month");
        }
        else
        {
            // On success this hands the same arguments on to the end-day check rather than
            // querying directly.
            exceptionDateFinishedPeriod(id, dateFrom, dateTo);
        }
    }

    void exceptionDateDaily(string indexid, string dateFrom, string dateTo)
    {
        int DaysInMonthDaily;
        DaysInMonthDaily = System.DateTime.DaysInMonth(Convert.ToInt32(ddlYearOfDaily.SelectedValue.ToString()), Convert.ToInt32(ddlMonthOfDaily.SelectedValue.ToString()));

        // Example: day 31 with April gives 31 > 30 and shows the alert; day 30 passes and queries
        // that single day.
        if (Convert.ToInt32(ddlDayOfDaily.SelectedValue.ToString()) > DaysInMonthDaily)
        {
            exceptionData("No date in this month");
        }
        else
        {
            queryData(indexid, dateFrom, dateTo);
        }
    }
    void exceptionData(string msg)
    {
        // The script is written straight into the response ahead of the page markup. The message
        // sits inside single quotes, and every caller here passes the same fixed text.
        Response.Write("<SCRIPT LANGUAGE=\"JAVASCRIPT\"> " +
        "alert('" + msg + "');" +
        "</SCRIPT>"
       );
    }
    public void strHtml(String shopName, String dateTime)
    {

        // Shop name and period text are HTML-encoded before going into the heading.
        strBuild.Append("<p align=\"center\"><center><h3><b>" + "Print Open Cash Drawer Report of " + HttpUtility.HtmlEncode(shopName) + " ( " + HttpUtility.HtmlEncode(dateTime) + ")" + "</b></h3></center></p>");
        // DateTime.Now is formatted with the server's current culture.
        strBuild.Append("<p align=\"right\"><right>" + " Created Report Date: " + System.DateTime.Now + "</right></p>");
    }

    public static string createInvariantDate(int year, int month, int dayOfMonth)
    {
        // Formats with the invariant culture so the date stays yyyy-MM-dd whatever the server
        // culture is, e.g. (2024, 2, 9) gives "2024-02-09".
        return new System.DateTime(year, month, dayOfMonth).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void showDataMonthly(string indexid, int monthOfMonthly, int yearOfMonthly)
    {

        // For month 2 of 2024 the range becomes "2024-02-01" to "2024-02-29", because DaysInMonth
        // supplies the last day.
        string dateFrom = createInvariantDate(yearOfMonthly, monthOfMonthly, 1);
        string dateTo = createInvariantDate(yearOfMonthly, monthOfMonthly, System.DateTime.DaysInMonth(yearOfMonthly, monthOfMonthly));

        queryData(indexid, dateFrom, dateTo);

    }

    void queryData(string indexid, string fromDate, string toDate)
    {
        string strQuery;
        // The column aliases here ("Date", "Computer Name", "Staff Name", "Open Time", "Reason")
        // are the exact names printHTML reads, so renaming one needs both places changed.
        strQuery = "SELECT DATE_FORMAT(h.HistoryDateTime, '%d-%M-%Y') Date";
        strQuery = strQuery + ", c.ComputerName AS 'Computer Name',";
        strQuery = strQuery + "CONCAT (s.StaffFirstName, ' ', s.StaffLastName) AS 'Staff Name'";
        strQuery = strQuery + ", DATE_FORMAT(h.HistoryDateTime, '%H:%i:%s') AS 'Open Time'";
        strQuery = strQuery + ", h.HistoryNote AS Reason FROM historyoffeatureoncomputer h ";
        // Inner joins drop any history row whose computer or staff id has no matching row.
        strQuery = strQuery + "INNER JOIN productlevel p ON p.ProductLevelID = h.ProductLevelID ";
        strQuery = strQuery + "INNER JOIN computername c ON c.ComputerID = h.ComputerID ";
        strQuery = strQuery + "INNER JOIN staffs s ON s.StaffID = h.StaffID ";
        // Only rows with this FrontFunctionID are reported.
        strQuery = strQuery + "WHERE h.FrontFunctionID = '19' ";
        // BETWEEN includes both ends, which the appended 00:00:00 and 23:59:59 times rely on to
        // cover whole days.
        strQuery = strQuery + "AND h.HistoryDateTime BETWEEN @fromDate AND @toDate ";
        strQuery = strQuery + "AND h.ProductLevelID = @productLevelId ORDER BY h.HistoryDateTime";

        DataTable dtb = new DataTable();

        MySqlCommand cmd = new MySqlCommand(strQuery, sqlConn);
        // Dates, level id and times travel as parameters rather than being joined into the SQL
        // text.
        cmd.Parameters.AddWithValue("@fromDate", fromDate + " 00:00:00");
        cmd.Parameters.AddWithValue("@toDate", toDate + " 23:59:59");
        cmd.Parameters.AddWithValue("@productLevelId", indexid);
        MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
        adapter.Fill(dtb);
        // Rows arrive ordered by HistoryDateTime, so the table lists them in time order.
        printHTML(dtb);
    }

    void printHTML(DataTable dt)
    {

        // The header row is always written, so an empty result still gives a table with headers
        // and no data rows.
        strBuild.Append("<center><table border = \"1\" width=\"90%\" Class=\"blue\"><tr><th>Date</th><th>Computer Name</th><th>Staff Name</th><th>Open Time</th><th>Reason</th></tr>");

        if (dt.Rows.Count > 0)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Every cell is HTML-encoded before it goes into the markup.
                strBuild.Append("<tr><td align=\"center\">" + HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[i]["Date"])) +
                             "</td><td align=\"center\">" + HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[i]["Computer Name"])) +
                             "</td><td align=\"center\">" + HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[i]["Staff Name"])) +
                              "</td><td align=\"center\">" + HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[i]["Open Time"])) +
                             "</td><td align=\"center\">" + HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[i]["Reason"])) + "</td></tr>"
                   );
            }
        }
        strBuild.Append("</table></center>");

        // This is the only place the buffer reaches the page, so the heading from strHtml appears
        // only together with a table.
        tableHTML.InnerHtml = strBuild.ToString();
        // The same markup, heading included, is stored in session under "print".
        Session["print"] = strBuild.ToString();

    }

    /// <summary>
    /// Only registers a client script; the printed content is whatever tableHTML holds in the
    /// browser after this postback.
    /// </summary>
    protected void exportPrint_Click(object sender, EventArgs e)
    {
        StringBuilder sb = new StringBuilder();
        // Write to Javascript which method to trigger

        sb.Append("<script type = 'text/javascript'>");
        // "new function(){...}" invokes the function at once, so the steps run as soon as the
        // script is reached.
        sb.Append("window.onload = new function(){");
        sb.Append("var divToPrint=document.getElementById('print');");

        sb.Append("var printWin = window.open('', '', 'left=0");
        sb.Append(",top=0,width=800,height=600,status=0');");

        // The print window receives only the outer HTML of tableHTML, not the rest of the page.
        sb.Append("printWin.document.write(tableHTML.outerHTML);");
        sb.Append("printWin.document.close();");
        sb.Append("printWin.focus();");
        sb.Append("printWin.print();}");
        sb.Append("</script>");

        // The "GridPrint" key means the script is registered at most once per response.
        ClientScript.RegisterStartupScript(this.GetType(),
"GridPrint", sb.ToString());

    }

    protected void exportExcel_Click(object sender, EventArgs e)
    {

        // Clears anything already buffered, so the response carries only the workbook markup
        // below.
        Response.ClearContent();
        Response.ClearHeaders();
        Response.Charset = "UTF-8";
        // The body is HTML that Excel opens as a spreadsheet; the .xls name and this content type
        // make the browser offer it as a download.
        Response.ContentType = "application/excel";
        Response.BufferOutput = true;
        // The file name includes the current time, so repeated exports get different names. The
        // time is written in digits and dashes only, and the name is quoted.
        Response.AddHeader("content-disposition", "attachment;filename=\"Open_Cash_Drawer_Report_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + ".xls\"");

        Response.Write("<html xmlns:x=\"urn:schemas-microsoft-com:office:excel\">");
        Response.Write("<head>");
        Response.Write("<META http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
        // The Excel XML sits in a conditional comment that only Office applications read, giving
        // the worksheet its name; browsers treat it as a comment.
        Response.Write("<!--[if gte mso 9]><xml>");
        Response.Write("<x:ExcelWorkbook>");
        Response.Write("<x:ExcelWorksheets>");
        Response.Write("<x:ExcelWorksheet>");
        Response.Write("<x:Name>Open Cash Drawer Report</x:Name>");
        Response.Write("<x:WorksheetOptions>");
        Response.Write("<x:Print>");
        Response.Write("<x:ValidPrinterInfo/>");
        Response.Write("</x:Print>");
        Response.Write("</x:WorksheetOptions>");
        Response.Write("</x:ExcelWorksheet>");
        Response.Write("</x:ExcelWorksheets>");
        Response.Write("</x:ExcelWorkbook>");
        Response.Write("</xml>");
        Response.Write("<![endif]--> ");

        System.IO.StringWriter tw = new System.IO.StringWriter();
        System.Web.UI.HtmlTextWriter hw = new System.Web.UI.HtmlTextWriter(tw);

        // Renders the tableHTML control with its current content, so the export matches the last
        // report shown.
        tableHTML.RenderControl(hw);

        Response.Write(tw.ToString());
        Response.Flush();
        Response.Close();
        // Response.End stops the rest of the page from being written after the file.
        Response.End();

    }

    protected void Page_Unload(object sender, EventArgs e)
    {
        // Closes the connection opened in Page_Load once the request is finished.
        sqlConn.Close();
    }
}
