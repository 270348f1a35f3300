// The register's jobs, tried through the running site on db/sample.sql.
using System.Data.SqlClient;
using Xunit;

public class RegisterTests : IClassFixture<Site>
{
    const string Org1 = "ООО Ромашка", Org2 = "АО Василёк";

    [Fact]
    public async Task SignIn_OpensTheRegisterWithTheOrganisations()
    {
        // HttpClient follows the redirect after sign-in, so RequestUri is the page it ends on.
        var browser = await Browser.SignIn("petrov");
        Assert.EndsWith("/_Default.aspx", browser.Response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("<option value=\"" + Org1 + "\">", browser.Page);
        Assert.Contains("<option value=\"" + Org2 + "\">", browser.Page);
    }

    [Fact]
    public async Task Organisation_UnrestrictedUser_SeesEveryDocumentOfIt()
    {
        var browser = await Browser.SignIn("petrov");
        await browser.Change("DropDownList2", Org1);
        // The grid lists the organisation's documents in the order shown here.
        Assert.Equal(new[] { "3", "2", "1" }, browser.Rows("GridView1"));
        // Dates as dd.mm.yyyy; nmm is nmestonah as a number, 0 when it is not one ('12a').
        Assert.Contains("<td>16.01.2026</td><td>02.02.2026</td><td>0</td>", browser.Page);
        Assert.Contains("<td>15.01.2026</td><td>01.02.2026</td><td>12</td>", browser.Page);
        await browser.Change("DropDownList2", Org2);
        // Switching the organisation replaces the rows rather than adding to them.
        Assert.Equal(new[] { "4" }, browser.Rows("GridView1"));
    }

    [Theory]
    [InlineData("ivanova", new[] { "2", "1" })] // 1 is addressed to her, 2 to her group
    [InlineData("sidorov", new[] { "3" })]      // no group: @adda stays NULL
    [InlineData("nobody", new string[0])]       // no login9 row: restricted
    public async Task Organisation_RestrictedUser_SeesOnlyDocumentsAddressedToThemOrTheirGroup(string user, string[] expected)
    {
        var browser = await Browser.SignIn(user);
        await browser.Change("DropDownList2", Org1);
        Assert.Equal(expected, browser.Rows("GridView1"));
    }

    // Each handler looks up the group again, so a user signed in after another in the same browser
    // does not keep the other's group (the lists left blank show organisation 1).
    [Theory]
    [InlineData("DropDownList2", Org1, "GridView1", "3")]
    [InlineData("DropDownList1", "Исходящие", "GridView2", "")]
    [InlineData("DropDownList3", "Исполненные", "GridView1", "")]
    public async Task Organisation_RestrictedUser_AfterAnotherInTheSameBrowser_DoesNotSeeTheOthersGroup(string list, string value, string grid, string expected)
    {
        var browser = await Browser.SignIn("ivanova");
        await browser.Change("DropDownList2", Org1);
        await Browser.SignIn("sidorov", browser);
        // The same browser keeps the first sign-in's session cookie, so the handler must not reuse
        // a group stored for ivanova.
        await browser.Change(list, value);
        Assert.Equal(expected, string.Join(" ", browser.Rows(grid)));
    }

    [Fact]
    public async Task List_ShowsTheChosenListsGridAlone()
    {
        var browser = await Browser.SignIn("petrov");
        await browser.Change("DropDownList2", Org1);
        await browser.Change("DropDownList1", "Исходящие");
        Assert.Equal(new[] { "13", "12", "11" }, browser.Rows("GridView2"));
        Assert.DoesNotContain("id=\"GridView1\"", browser.Page);
        await browser.Change("DropDownList1", "Внутренние");
        Assert.Equal(new[] { "23", "22", "21" }, browser.Rows("GridView3"));
        Assert.DoesNotContain("id=\"GridView2\"", browser.Page);
    }

    // Each handler builds the filter's queries: DropDownList3's, DropDownList1's and DropDownList2's.
    [Theory]
    [InlineData("petrov", "Все", "3 2 1", "13 12 11", "23 22 21")]
    [InlineData("petrov", "Не исполненные", "3 1", "13 11", "23 21")]
    [InlineData("petrov", "На контроле", "1", "11", "21")]
    [InlineData("petrov", "Исполненные", "2", "12", "22")]
    [InlineData("ivanova", "Не исполненные", "1", "11", "21")]
    public async Task StatusFilter_KeepsTheMatchingDocumentsOfEachList(string user, string filter, string incoming, string outgoing, string internalOnes)
    {
        // Submit re-posts every list's selected value, so the filter chosen here stays in force as
        // DropDownList1 and DropDownList2 change.
        var browser = await Browser.SignIn(user);
        await browser.Change("DropDownList2", Org1);
        await browser.Change("DropDownList3", filter);
        Assert.Equal(incoming, string.Join(" ", browser.Rows("GridView1")));
        await browser.Change("DropDownList1", "Исходящие");
        Assert.Equal(outgoing, string.Join(" ", browser.Rows("GridView2")));
        await browser.Change("DropDownList1", "Внутренние");
        Assert.Equal(internalOnes, string.Join(" ", browser.Rows("GridView3")));
        // Switching the organisation away and back checks that the organisation handler also
        // applies the status filter to the internal list, which stays chosen.
        await browser.Change("DropDownList2", Org2);
        await browser.Change("DropDownList2", Org1);
        Assert.Equal(internalOnes, string.Join(" ", browser.Rows("GridView3")));
    }

    /// <summary>
    /// Row index 2 is the third row of the unfiltered list: document 1, 11 or 21. The tests below
    /// expect document 1's scan to be the fotvx row with dopn = 1.
    /// </summary>
    static async Task<Browser> Choose(string list, string grid)
    {
        var browser = await Browser.SignIn("petrov");
        await browser.Change("DropDownList2", Org1);
        await browser.Change("DropDownList1", list);
        await browser.Choose(grid, 2);
        return browser;
    }

    /// <summary>
    /// The panel must be shown before its button is clicked. The file name comes from
    /// Content-Disposition, and the body is read as text.
    /// </summary>
    static async Task<(string?, string)> Download(string list, string grid, string panel, string button)
    {
        var browser = await Choose(list, grid);
        Assert.Contains("id=\"" + panel + "\"", browser.Page);
        await browser.Click(button);
        return (browser.Response.Content.Headers.ContentDisposition?.FileName, await browser.Response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("Входящие", "GridView1", "Panel4", "Button1", "vx101.txt", "incoming 101")]
    [InlineData("Исходящие", "GridView2", "Panel5", "Button2", "is111.txt", "outgoing 111")]
    [InlineData("Внутренние", "GridView3", "Panel6", "Button3", "vnu121.txt", "internal 121")]
    public async Task Download_SendsTheChosenDocumentsScan(string list, string grid, string panel, string button, string file, string content)
    {
        Assert.Equal((file, content), await Download(list, grid, panel, button));
        // With fstream set to 1, the site is expected to take the scan from the file table, whose
        // text differs only by its suffix. The finally block restores 0 because the database is
        // shared with the other tests.
        await Database("UPDATE nast SET fstream = 1");
        try
        {
            Assert.Equal((file, content + " from the file table"), await Download(list, grid, panel, button));
        }
        finally
        {
            await Database("UPDATE nast SET fstream = 0");
        }
    }

    [Fact]
    public async Task Download_OfAScanWhoseNameHasSpaces_KeepsTheWholeName()
    {
        // A space and a comma in the name check that the Content-Disposition file name is not cut
        // short.
        await Database("UPDATE fotvx SET put = 'scan 101, copy.txt' WHERE dopn = 1");
        try
        {
            Assert.Equal(("scan 101, copy.txt", "incoming 101"), await Download("Входящие", "GridView1", "Panel4", "Button1"));
        }
        finally
        {
            await Database("UPDATE fotvx SET put = 'vx101.txt' WHERE dopn = 1");
        }
    }

    [Fact]
    public async Task Download_OfALargeScan_SendsItWhole()
    {
        // 20000 bytes is more than one 4096-byte TDS packet, so the scan arrives in several
        // packets. The seed 1 makes the same bytes on every run.
        var scan = new byte[20000];
        new Random(1).NextBytes(scan);
        await Database("UPDATE fotvx SET foto0 = @scan WHERE dopn = 1", scan);
        try
        {
            var browser = await Choose("Входящие", "GridView1");
            await browser.Click("Button1");
            Assert.Equal(scan, await browser.Response.Content.ReadAsByteArrayAsync());
        }
        finally
        {
            // Puts back the sample's scan so other tests get "incoming 101" again.
            await Database("UPDATE fotvx SET foto0 = CAST('incoming 101' AS varbinary(max)) WHERE dopn = 1");
        }
    }

    [Fact]
    public async Task Download_OfADocumentWithoutScan_ReturnsThePage()
    {
        var browser = await Browser.SignIn("petrov");
        await browser.Change("DropDownList2", Org1);
        // Row 0 is document 3, which this test expects to have no scan. Clicking then returns the
        // page with the grid unchanged instead of a file.
        await browser.Choose("GridView1", 0);
        await browser.Click("Button1");
        Assert.Null(browser.Response.Content.Headers.ContentDisposition);
        Assert.Equal(new[] { "3", "2", "1" }, browser.Rows("GridView1"));
    }

    static async Task Database(string sql, byte[]? scan = null)
    {
        using var connection = new SqlConnection(Site.Database);
        await connection.OpenAsync();
        var command = new SqlCommand(sql, connection);
        if (scan != null) command.Parameters.AddWithValue("@scan", scan);
        await command.ExecuteNonQueryAsync();
    }
}
