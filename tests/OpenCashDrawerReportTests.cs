/*
 * Seeds fixed shops, computers, staff and drawer-opening history into the test database, then
 * checks the open cash drawer report page over HTTP. Each test gets the page, posts the form back
 * as the page's own postback would, and reads the returned HTML with regular expressions. Post
 * copies the hidden state fields and each drop-down's current selection, so only the values a test
 * supplies change. Report always starts from a fresh GET with shop 2 chosen, and Reasons and
 * Selected read results back out of the markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

/// <summary>
/// Drives the page served by run.sh (nginx, fastcgi-mono-server4, MariaDB) as a browser does: a GET,
/// then the form posted back with its hidden fields, its control values and the clicked button.
/// </summary>
public class OpenCashDrawerReportTests
{
    const string Url = "http://127.0.0.1:8080/OpenCashDrawerReport.aspx";
    /// <summary>
    /// Pooling is off so each connection this class opens really closes on dispose and does not
    /// stay in the server's process list that the last test counts.
    /// </summary>
    const string Db = "Server=127.0.0.1;Port=3307;Database=pos;Uid=pos;Pwd=pos;Pooling=false";

    /// <summary>
    /// The static constructor runs once before any test uses the class, so every test sees the same
    /// rows, and the deletes make repeated runs start from identical data.
    /// </summary>
    static OpenCashDrawerReportTests()
    {
        using var conn = new MySqlConnection(Db);
        conn.Open();
        Sql(conn, "DELETE FROM historyoffeatureoncomputer; DELETE FROM productlevel; DELETE FROM computername; DELETE FROM staffs");
        Sql(conn, "INSERT INTO productlevel VALUES (1, 'Head Office'), (2, 'Shop North'), (3, 'Shop South'), (4, 'Shop East')");
        Sql(conn, "INSERT INTO computername VALUES (1, 'POS-01'), (2, 'POS-02')");
        // The second surname holds markup characters so the daily test can check that they come
        // back HTML-encoded.
        Sql(conn, "INSERT INTO staffs VALUES (1, 'Ann', 'Smith'), (2, 'Bob', 'Lee <&>')");
        // Shop 2 rows with function 19 test the day bounds of 5 March 2024: 00:00:00 and 23:59:59
        // count, while 23:59:59 on the 4th and 00:00:00 on the 6th do not. The function 7 row and
        // the shop 3 row must be filtered out, and 29 February tests a leap month.
        var history = new (int shop, int computer, int staff, int function, string time, string note)[]
        {
            (2, 1, 2, 19, "2024-03-05 00:00:00", "start of day"),
            (2, 2, 1, 19, "2024-03-05 23:59:59", "end of day"),
            (2, 1, 1, 19, "2024-03-04 23:59:59", "day before"),
            (2, 1, 1, 19, "2024-03-06 00:00:00", "day after"),
            (2, 1, 1, 7, "2024-03-05 12:00:00", "other function"),
            (3, 1, 1, 19, "2024-03-05 12:00:00", "other shop"),
            (2, 1, 1, 19, "2024-02-29 09:30:00", "leap day"),
        };
        foreach (var h in history)
        {
            Sql(conn, "INSERT INTO historyoffeatureoncomputer (ProductLevelID, ComputerID, StaffID, FrontFunctionID, HistoryDateTime, HistoryNote) VALUES (@shop, @computer, @staff, @function, @time, @note)",
                ("@shop", h.shop), ("@computer", h.computer), ("@staff", h.staff), ("@function", h.function), ("@time", h.time), ("@note", h.note));
        }
    }

    /// <summary>
    /// ExecuteScalar returns the first column of the first row, so the same helper serves the
    /// inserts and the COUNT query.
    /// </summary>
    static object Sql(MySqlConnection conn, string query, params (string name, object value)[] parameters)
    {
        var cmd = new MySqlCommand(query, conn);
        foreach (var p in parameters) cmd.Parameters.AddWithValue(p.name, p.value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// The cookie container keeps any cookie the server sets, so a post goes out in the same
    /// session as the GET it follows.
    /// </summary>
    readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

    string Get() => client.GetStringAsync(Url).Result;

    HttpResponseMessage Post(string page, string button, params (string name, string value)[] values)
    {
        // Copies the hidden fields whose names start with two underscores, such as view state, so
        // the server accepts the postback and restores its control state.
        var form = Regex.Matches(page, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        foreach (var select in new[] { "ddlAllShop", "ddlDayOfDaily", "ddlMonthOfDaily", "ddlYearOfDaily", "ddlMonthOfMonthly", "ddlYearOfMonthly",
            "ddlBeganDayPeriod", "ddlBeganMonthPeriod", "ddlBeganYearPeriod", "ddlFinishedDayPeriod", "ddlFinishedMonthPeriod", "ddlFinishedYearPeriod" })
        {
            // A select submits its chosen option's value, so copying each current selection mimics
            // an untouched control.
            form[select] = Selected(page, select);
        }
        // The radio group posts the value of its checked button under the group name reportType.
        form["reportType"] = Regex.Match(page, "value=\"(rb[A-Za-z]+)\" checked=\"checked\"").Groups[1].Value;
        // The indexer replaces existing keys, so later values win. For example, the period test's
        // appended finished day 31 replaces 5.
        foreach (var v in values) form[v.name] = v.value;
        // A browser submits only the clicked button's name, and the server uses it to pick the
        // click handler.
        form[button] = button;
        return client.PostAsync(Url, new FormUrlEncodedContent(form)).Result;
    }

    /// <summary>
    /// Shop 2 comes first, so a caller's own ddlAllShop value would still override it.
    /// </summary>
    string Report(string button, params (string name, string value)[] values) =>
        Post(Get(), button, values.Prepend(("ddlAllShop", "2")).ToArray()).Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Singleline lets the lazy .*? cross line breaks and stop at the first closing tag, capturing
    /// just this one select.
    /// </summary>
    static string Select(string page, string name) =>
        Regex.Match(page, "<select name=\"" + name + "\".*?</select>", RegexOptions.Singleline).Value;

    static string Selected(string page, string name)
    {
        var select = Select(page, name);
        var selected = Regex.Match(select, "<option selected=\"selected\" value=\"([^\"]*)\"");
        // With no selected attribute a browser submits the first option, so the first value is
        // used instead.
        return selected.Success ? selected.Groups[1].Value : Regex.Match(select, "value=\"([^\"]*)\"").Groups[1].Value;
    }

    /// <summary>The Reason column of each report row, in order.</summary>
    static string[] Reasons(string page) =>
        Regex.Matches(page, "<td align=\"center\">([^<]*)</td></tr>").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void FirstLoadListsShopsButIdOneInDailyModeSetToToday()
    {
        var page = Get();
        // Shop ID 1 is absent from the list, and the remaining shops come in ID order.
        Assert.Equal(new[] { "2", "3", "4" }, Regex.Matches(Select(page, "ddlAllShop"), "value=\"([^\"]*)\"").Select(m => m.Groups[1].Value));
        Assert.Contains("value=\"rbDaily\" checked=\"checked\"", page);
        var today = DateTime.Now;
        Assert.Equal(today.Day.ToString(), Selected(page, "ddlDayOfDaily"));
        Assert.Equal(today.Month.ToString(), Selected(page, "ddlMonthOfDaily"));
        Assert.Equal(today.Year.ToString(), Selected(page, "ddlYearOfDaily"));
    }

    [Fact]
    public void DailyReportListsThatShopsDrawerOpeningsOfTheWholeDay()
    {
        var page = Report("btnGenerateReport", ("reportType", "rbDaily"), ("ddlDayOfDaily", "5"), ("ddlMonthOfDaily", "3"), ("ddlYearOfDaily", "2024"));
        Assert.Contains("Print Open Cash Drawer Report of Shop North ( 5 March 2024)", page);
        // Only the two 5 March rows of shop 2 with function 19 appear; the rows one second before
        // and after the day are excluded.
        Assert.Equal(new[] { "start of day", "end of day" }, Reasons(page));
        Assert.Contains("<td align=\"center\">Bob Lee &lt;&amp;&gt;</td>", page);

        page = Report("btnGenerateReport", ("reportType", "rbDaily"), ("ddlDayOfDaily", "31"), ("ddlMonthOfDaily", "2"), ("ddlYearOfDaily", "2024"));
        // 31 February 2024 does not exist, so the page answers with a script alert instead.
        Assert.Contains("alert('No date in this month');", page);
    }

    [Fact]
    public void MonthlyReportOfLeapFebruaryTakesInThe29th()
    {
        var page = Report("btnGenerateReport", ("reportType", "rbMonthly"), ("ddlMonthOfMonthly", "2"), ("ddlYearOfMonthly", "2024"));
        // February 2024 has 29 days, so the row on the 29th falls inside the month.
        Assert.Equal(new[] { "leap day" }, Reasons(page));
    }

    [Fact]
    public void PeriodReportIncludesBothEndDaysAndRefusesADayPastItsMonth()
    {
        var period = new[] { ("reportType", "rbPeriod"), ("ddlBeganDayPeriod", "29"), ("ddlBeganMonthPeriod", "2"), ("ddlBeganYearPeriod", "2024"),
            ("ddlFinishedDayPeriod", "5"), ("ddlFinishedMonthPeriod", "3"), ("ddlFinishedYearPeriod", "2024") };
        var page = Report("btnGenerateReport", period);
        // From 29 February to 5 March inclusive, four rows appear in time order; the row at
        // 00:00:00 on 6 March falls outside the end day.
        Assert.Equal(new[] { "leap day", "day before", "start of day", "end of day" }, Reasons(page));

        // Overriding both finished fields gives 31 April, and April has 30 days, so no table is
        // rendered.
        page = Report("btnGenerateReport", period.Append(("ddlFinishedDayPeriod", "31")).Append(("ddlFinishedMonthPeriod", "4")).ToArray());
        Assert.Contains("alert('No date in this month');", page);
        Assert.DoesNotContain("<table", page);
    }

    [Fact]
    public void PrintKeepsTheReportAndPrintsTableHtml()
    {
        var report = Report("btnGenerateReport", ("reportType", "rbMonthly"), ("ddlMonthOfMonthly", "2"), ("ddlYearOfMonthly", "2024"));
        // Posting the rendered report back carries its hidden state and the monthly selections to
        // the print button.
        var page = Post(report, "exportPrint").Content.ReadAsStringAsync().Result;
        Assert.Contains("printWin.document.write(tableHTML.outerHTML);", page);
        Assert.Contains("printWin.print();", page);
        Assert.Equal(new[] { "leap day" }, Reasons(page));
    }

    [Fact]
    public void ExportToExcelDownloadsTheReportAsXls()
    {
        var report = Report("btnGenerateReport", ("reportType", "rbMonthly"), ("ddlMonthOfMonthly", "2"), ("ddlYearOfMonthly", "2024"));
        var response = Post(report, "exportExcel");
        Assert.Equal("application/excel", response.Content.Headers.ContentType.MediaType);
        // NonValidated reads the header as received, without the client's header parsing.
        var disposition = response.Content.Headers.NonValidated["Content-Disposition"].ToString();
        Assert.StartsWith("attachment;", disposition);
        Assert.EndsWith(".xls\"", disposition);
        var workbook = response.Content.ReadAsStringAsync().Result;
        Assert.Contains("<x:ExcelWorkbook>", workbook);
        // The workbook body reuses the report's row markup, so Reasons reads it like the page.
        Assert.Equal(new[] { "leap day" }, Reasons(workbook));
    }

    [Fact]
    public void EachRequestClosesItsConnection()
    {
        // Each GET opens a database connection, so a connection left open would raise the count
        // below.
        for (int i = 0; i < 5; i++) Get();
        using var conn = new MySqlConnection(Db);
        conn.Open();
        // Counts server sessions of user pos other than this test's own, and tolerates at most
        // one.
        var open = Sql(conn, "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'pos' AND ID <> CONNECTION_ID()");
        Assert.True(Convert.ToInt32(open) <= 1, open + " connections left open");
    }
}
