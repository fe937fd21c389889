/*
 * Browser keeps one HttpClient with cookies and automatic redirects, plus the last page's HTML and
 * URL; Post rebuilds the form from that HTML, so a Get must come before Post, Click or Change. Db
 * opens a new connection per call to the given catalog, binds @p0, @p1… by position and closes it
 * on return. Tests run one at a time because they share the one site and its database rows.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A browser on the started site: cookies, GET, and postbacks with the page's hidden fields.</summary>
public class Browser
{
    public const string Root = "http://127.0.0.1:8080/";
    readonly HttpClient http;
    public string Html = "";
    public Uri Url;

    public Browser()
    {
        // Each Browser has its own cookie container, so a new Browser starts without a session;
        // requests may take up to 120 seconds.
        http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(120) };
    }

    public async Task<string> Get(string path)
    {
        var response = await http.GetAsync(Root + path);
        // The request of the last response holds the final address after redirects.
        Url = response.RequestMessage.RequestUri;
        return Html = await response.Content.ReadAsStringAsync();
    }

    /// <summary>Posts the current page's form back: its inputs and selected options, changed by the given fields.</summary>
    public async Task<string> Post(params (string name, string value)[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        foreach (Match m in Regex.Matches(Html, "<input[^>]*>"))
        {
            string type = Attr(m.Value, "type") ?? "text", name = Attr(m.Value, "name");
            // Skips unnamed and disabled inputs, buttons and unchecked checkboxes as a browser
            // does; the clicked button arrives through fields.
            if (name == null || m.Value.Contains("disabled") || type == "image" || type == "submit" || type == "button" || (type == "checkbox" && !m.Value.Contains("checked"))) continue;
            // A checked checkbox without a value sends "on".
            form.Add(new(name, WebUtility.HtmlDecode(Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : ""))));
        }
        // Adds every selected option of each enabled select; the two alternatives cover selected
        // written before or after value, and a select with nothing selected sends nothing.
        foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            if (!m.Value.Substring(0, m.Value.IndexOf('>')).Contains("disabled"))
            foreach (Match o in Regex.Matches(m.Groups[2].Value, "<option[^>]*selected[^>]*value=\"([^\"]*)\"|<option[^>]*value=\"([^\"]*)\"[^>]*selected"))
                form.Add(new(m.Groups[1].Value, WebUtility.HtmlDecode(o.Groups[1].Value + o.Groups[2].Value)));
        foreach (var (name, value) in fields)
        {
            // A given name replaces all existing values, while .x and .y coordinates are only
            // added; a null value leaves the field removed.
            if (!name.EndsWith(".x") && !name.EndsWith(".y")) form.RemoveAll(f => f.Key == name);
            if (value != null) form.Add(new(name, value));
        }
        // The action is resolved against the current Url, so a relative or empty action posts back
        // to the page's own address.
        var action = Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value;
        // The status code is not checked, so an error page becomes Html just as a normal page
        // does.
        var response = await http.PostAsync(new Uri(Url, WebUtility.HtmlDecode(action)), new FormUrlEncodedContent(form));
        Url = response.RequestMessage.RequestUri;
        return Html = await response.Content.ReadAsStringAsync();
    }

    /// <summary>Clicks an ImageButton.</summary>
    public Task<string> Click(string name, params (string, string)[] fields) =>
        Post(fields.Concat(new[] { (name + ".x", "5"), (name + ".y", "5") }).ToArray());

    /// <summary>An AutoPostBack control's change.</summary>
    public Task<string> Change(string name, string value) => Post((name, value), ("__EVENTTARGET", name));

    /// <summary>
    /// Leaves Html and Url unchanged; a null body sends the request with no content.
    /// </summary>
    public async Task<string> Send(HttpMethod method, string path, string body, string type)
    {
        var request = new HttpRequestMessage(method, Root + path);
        if (body != null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, type);
        var response = await http.SendAsync(request);
        return await response.Content.ReadAsStringAsync();
    }

    static string Attr(string tag, string name)
    {
        // The leading whitespace keeps "name" from matching inside a longer attribute name such as
        // data-name.
        var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>The selected options of a select, as (value, text).</summary>
    public List<(string value, string text)> Options(string name, bool selectedOnly = false)
    {
        // The name is escaped for the pattern; a missing select gives an empty string and so an
        // empty list.
        var select = Regex.Match(Html, "<select[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
        // selectedOnly keeps only options with "selected" among their attributes; an option
        // without a value attribute yields a null value.
        return Regex.Matches(select, "<option([^>]*)>([^<]*)</option>").Where(o => !selectedOnly || o.Groups[1].Value.Contains("selected"))
            .Select(o => (WebUtility.HtmlDecode(Attr(o.Groups[1].Value, "value")), WebUtility.HtmlDecode(o.Groups[2].Value))).ToList();
    }
}

/// <summary>Rows straight from the databases, through the SQL Server stand-in.</summary>
public static class Db
{
    /// <summary>
    /// Catalog defaults to crm; Count also reads crm1.
    /// </summary>
    public static string Connection(string catalog = "crm") => "Data Source=127.0.0.1,1433;Initial Catalog=" + catalog + ";User ID=crm;Password=crm;Encrypt=false";

    /// <summary>
    /// Returns a command on an already open connection, which the caller must dispose.
    /// </summary>
    static SqlCommand Command(string sql, string catalog, object[] values)
    {
        var con = new SqlConnection(Connection(catalog));
        con.Open();
        var cmd = new SqlCommand(sql, con);
        // Values bind by position: values[0] to @p0, values[1] to @p1.
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
        return cmd;
    }

    /// <summary>The first value of a query; @p0, @p1… are the values given.</summary>
    public static object Scalar(string sql, params object[] values)
    {
        using var cmd = Command(sql, "crm", values);
        // The connection is disposed along with the command when the scalar returns.
        using (cmd.Connection) return cmd.ExecuteScalar();
    }

    public static object ScalarIn(string catalog, string sql, params object[] values)
    {
        using var cmd = Command(sql, catalog, values);
        // Same as Scalar, but against the named catalog.
        using (cmd.Connection) return cmd.ExecuteScalar();
    }

    public static System.Data.DataTable Table(string sql, params object[] values)
    {
        using var cmd = Command(sql, "crm", values);
        using (cmd.Connection)
        using (var reader = cmd.ExecuteReader())
        {
            var table = new System.Data.DataTable();
            // Load reads every row before the reader and connection are disposed.
            table.Load(reader);
            return table;
        }
    }

    public static int Execute(string sql, params object[] values)
    {
        using var cmd = Command(sql, "crm", values);
        // Returns the number of rows affected.
        using (cmd.Connection) return cmd.ExecuteNonQuery();
    }
}
