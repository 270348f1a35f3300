// Starts the site with ./start on the sample data, and drives it as a browser does: it posts each
// form back with its hidden fields, its lists' selected values and the control that raised it.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A test class that uses it as a fixture shares one running site, and so one database, across all
/// its tests. The process is killed on Dispose.
/// </summary>
public sealed class Site : IDisposable
{
    public const string Address = "http://127.0.0.1:18080/";
    public const string Database = "Data Source=127.0.0.1,14330;User ID=test;Password=test";
    readonly Process process;

    public Site()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "start"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        // Standard error is merged into standard output, so a failed start shows its messages in
        // the exception thrown below.
        var info = new ProcessStartInfo("bash", "-c \"./start db/sample.sql 2>&1\"") { WorkingDirectory = root, RedirectStandardOutput = true };
        info.Environment["WEB_PORT"] = "18080";
        info.Environment["FCGI_PORT"] = "19000";
        process = Process.Start(info)!;
        var output = new StringBuilder();
        // Waits for the line that announces the login page. A null line means the process ended
        // first, and the output collected so far goes into the exception.
        for (string? line; (line = process.StandardOutput.ReadLine()) != "Open " + Address + "Login.aspx";)
            output.AppendLine(line ?? throw new InvalidOperationException("The site did not start:\n" + output));
        // Keeps reading the rest of the output so the site never blocks on a full pipe.
        Task.Run(() => process.StandardOutput.ReadToEnd());
    }

    /// <summary>
    /// Kill(true) ends the whole process tree that the script started, not only bash.
    /// </summary>
    public void Dispose() => process.Kill(true);
}

public sealed class Browser
{
    /// <summary>
    /// The cookie container keeps the session cookie, so one Browser stays signed in across its
    /// requests.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Site.Address) };
    public string Page = "";
    public HttpResponseMessage Response = null!;

    // Signs in on a new browser, or on the one given, which keeps its session.
    public static async Task<Browser> SignIn(string user, Browser? browser = null)
    {
        browser ??= new Browser();
        browser.Response = await browser.http.GetAsync("Login.aspx");
        browser.Page = await browser.Response.Content.ReadAsStringAsync();
        await browser.Submit("Login.aspx", new() { ["UserName"] = user, ["SignInButton"] = "Войти" });
        return browser;
    }

    public Task Change(string list, string value) => Submit("_Default.aspx", new() { ["__EVENTTARGET"] = list, [list] = value });

    /// <summary>
    /// Takes the row-th __doPostBack target whose name starts with the grid's id, counting in page
    /// order. The page writes those quotes as &amp;#39;.
    /// </summary>
    public Task Choose(string grid, int row) =>
        Submit("_Default.aspx", new() { ["__EVENTTARGET"] = Regex.Matches(Page, "__doPostBack\\(&#39;(" + grid + "\\$[^&]+)&#39;")[row].Groups[1].Value });

    public Task Click(string button) => Submit("_Default.aspx", new() { [button] = "Скачать скан" });

    async Task Submit(string url, Dictionary<string, string> values)
    {
        var form = new Dictionary<string, string> { ["__EVENTTARGET"] = "", ["__EVENTARGUMENT"] = "" };
        // Hidden fields, such as the view state, are sent back HTML-decoded, as a browser sends
        // them.
        foreach (Match m in Regex.Matches(Page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        foreach (Match m in Regex.Matches(Page, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
        {
            var option = Regex.Match(m.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
            // A list with no selected option posts its first option, as a browser does.
            form[m.Groups[1].Value] = WebUtility.HtmlDecode((option.Success ? option : Regex.Match(m.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value);
        }
        // The caller's values come last, so they override the posted event target and any field
        // read from the page.
        foreach (var pair in values) form[pair.Key] = pair.Value;
        Response = await http.PostAsync(url, new FormUrlEncodedContent(form));
        // A download leaves Page unchanged, so the next post reuses the form of the page that was
        // on screen.
        if (Response.Content.Headers.ContentDisposition == null)
            Page = Encoding.UTF8.GetString(await Response.Content.ReadAsByteArrayAsync());
    }

    // The dopn of each row that a grid shows, in order; empty when the grid is not shown.
    public string[] Rows(string grid) =>
        Regex.Matches(Regex.Match(Page, "<table[^>]* id=\"" + grid + "\".*?</table>", RegexOptions.Singleline).Value, "<tr>\\s*<td>.*?</td><td>(.*?)</td>", RegexOptions.Singleline)
            .Select(m => m.Groups[1].Value).ToArray();
}
