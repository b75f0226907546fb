[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ImageWebApp.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The running program (./run.sh test starts it), reached as a browser or a scanner's SOAP client reaches it.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// Five folders up from the test binaries, then into the program's image folder, where
        /// tests read the files the program writes.
        /// </summary>
        public static readonly string ImageRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../ImageWebApp/Images"));
        const string DbConnectionString = "Data Source=127.0.0.1,1433;Initial Catalog=imagewebapp;User ID=imageweb;Password=imageweb;Encrypt=false";
        /// <summary>
        /// Shared by all instances and raised atomically, so waybills made within the same
        /// millisecond still differ in their last two digits.
        /// </summary>
        static int counter;

        /// <summary>
        /// The cookie container keeps the session cookie between requests, so postbacks reach the
        /// same server session; each Site has its own client.
        /// </summary>
        readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:8080/src/") };
        string pageUrl;

        /// <summary>The page shown now, as the last Open or PostBack left it.</summary>
        public string Page { get; private set; }

        /// <summary>A waybill number that no other test uses.</summary>
        public static string NewAwb() => (DateTime.Now.Ticks / 10000 % 100000000).ToString("D8") + Interlocked.Increment(ref counter).ToString("D2");

        public string Soap(string method, string args)
        {
            // The body namespace must match the service's namespace, or the method is not found.
            var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + $"<{method} xmlns=\"http://microsoft.com/webservices/\">{args}</{method}></soap:Body></soap:Envelope>";
            var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            // SOAP 1.1 picks the method from this quoted header.
            content.Headers.Add("SOAPAction", $"\"http://microsoft.com/webservices/{method}\"");
            var answer = http.PostAsync("UploadService.asmx", content).Result.Content.ReadAsStringAsync().Result;
            // The result text arrives XML-escaped and may span lines; with no result element this
            // returns an empty string.
            return WebUtility.HtmlDecode(Regex.Match(answer, $"<{method}Result>(.*)</{method}Result>", RegexOptions.Singleline).Groups[1].Value);
        }

        public string Upload(byte[] bytes, string name) =>
            Soap("UploadSmallFile", $"<pInputByte>{Convert.ToBase64String(bytes)}</pInputByte><strRemoteFullName>{name}</strRemoteFullName>");

        public HttpResponseMessage Get(string url) => http.GetAsync(url).Result;

        public string Open(string url)
        {
            // Kept so that postbacks go back to the page that was opened.
            pageUrl = url;
            return Page = Get(url).Content.ReadAsStringAsync().Result;
        }

        /// <summary>Posts the shown page's form back as a browser does, with the given fields changed (null: left out).</summary>
        public HttpResponseMessage Submit(Dictionary<string, string> changes, string eventTarget = null)
        {
            var fields = FormFields(Page);
            foreach (var change in changes)
            {
                // A null value drops the field, so a tested request can leave out what a browser
                // would send.
                if (change.Value == null) fields.Remove(change.Key); else fields[change.Key] = change.Value;
            }
            // Always sent; empty when the postback comes from a named button field rather than an
            // event target.
            fields["__EVENTTARGET"] = eventTarget ?? "";
            return http.PostAsync(pageUrl, new FormUrlEncodedContent(fields)).Result;
        }

        public string PostBack(Dictionary<string, string> changes, string eventTarget = null) =>
            Page = Submit(changes, eventTarget).Content.ReadAsStringAsync().Result;

        static Dictionary<string, string> FormFields(string html)
        {
            var fields = new Dictionary<string, string>();
            // As a browser does, only hidden and text inputs and checked checkboxes are sent;
            // buttons count only when passed in changes.
            foreach (Match input in Regex.Matches(html, "<input([^>]*)>"))
            {
                var attributes = Attributes(input.Groups[1].Value);
                if (!attributes.TryGetValue("name", out var name)) continue;
                attributes.TryGetValue("type", out var type);
                if (type == "hidden" || type == "text" || (type == "checkbox" && attributes.ContainsKey("checked")))
                {
                    fields[name] = attributes.TryGetValue("value", out var value) ? value : (type == "checkbox" ? "on" : "");
                }
            }
            foreach (Match select in Regex.Matches(html, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>").Cast<Match>().Select(o => Attributes(o.Groups[1].Value)).ToList();
                // With nothing selected, a drop-down sends its first option, and a list box (one
                // with a size) sends nothing.
                var chosen = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? (Attributes(select.Groups[1].Value).ContainsKey("size") ? null : options.FirstOrDefault());
                if (chosen != null) fields[Attributes(select.Groups[1].Value)["name"]] = chosen["value"];
            }
            foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            {
                fields[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value);
            }
            return fields;
        }

        /// <summary>
        /// Only double-quoted attributes are read; a repeated attribute makes ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> Attributes(string tag) =>
            Regex.Matches(tag, "([\\w-]+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value));

        /// <summary>The text of the element with that id on the shown page.</summary>
        public string Text(string id) => WebUtility.HtmlDecode(Regex.Match(Page, $"id=\"{id}\"[^>]*>([^<]*)<").Groups[1].Value);

        /// <summary>
        /// Empty when the page has no alert, so tests can compare exact messages.
        /// </summary>
        public string Alert => Regex.Match(Page, "window.alert\\('([^']*)'\\)").Groups[1].Value;

        /// <summary>The options (value, text) of the list with that id on the shown page.</summary>
        public List<(string Value, string Text)> Options(string id) =>
            Regex.Matches(Regex.Match(Page, $"<select[^>]*id=\"{id}\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value, "<option[^>]*value=\"([^\"]*)\"[^>]*>([^<]*)</option>")
                .Cast<Match>().Select(m => (WebUtility.HtmlDecode(m.Groups[1].Value), WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();

        /// <summary>
        /// Ordered by upload time, so Rows[0] is the first upload of that waybill.
        /// </summary>
        public static DataTable Rows(string awb)
        {
            using (var conn = new SqlConnection(DbConnectionString))
            using (var adapter = new SqlDataAdapter("select * from ScanImage where Awb = @awb order by UploadDtm", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@awb", awb);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>The database sessions open now: each connection that the program leaves open holds one.</summary>
        public static int Sessions()
        {
            using (var conn = new SqlConnection(DbConnectionString))
            using (var command = new SqlCommand("select count(*) from pg_stat_activity where datname = current_database()", conn))
            {
                conn.Open();
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>A 640 x 480 scan: white, with a red block whose top left corner is at 50, 100 (the signature region's corner).</summary>
        public static byte[] Scan(ImageFormat format)
        {
            using (var bitmap = new Bitmap(640, 480))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Red, 50, 100, 100, 50);
                }
                // Encoded in the given format, so each upload goes through that format's encoder.
                bitmap.Save(ms, format);
                return ms.ToArray();
            }
        }
    }
}
