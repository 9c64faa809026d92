using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorteVan.Tests
{
    /// <summary>
    /// Drives the started application over HTTP as a browser would: one cookie jar (session and
    /// antiforgery cookie) per instance, redirects not followed so a test can read them.
    /// </summary>
    public class App
    {
        public HttpClient Client { get; } = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080") };

        private string token;

        public async Task<HttpResponseMessage> Get(string path) => await Client.GetAsync(path);

        /// <summary>GETs a page and keeps its antiforgery token for the next Post.</summary>
        public async Task<string> Page(string path)
        {
            var res = await Client.GetAsync(path);
            var html = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode) throw new Exception($"GET {path}: {(int)res.StatusCode}\n{html}");
            var m = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            if (m.Success) token = m.Groups[1].Value;
            return html;
        }

        /// <summary>POSTs form fields (a name may repeat), with the last page's antiforgery token.</summary>
        public async Task<HttpResponseMessage> Post(string path, params (string Name, object Value)[] fields)
        {
            var all = fields.Select(f => new KeyValuePair<string, string>(f.Name, Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture))).ToList();
            if (token != null) all.Add(new KeyValuePair<string, string>("__RequestVerificationToken", token));
            return await Client.PostAsync(path, new FormUrlEncodedContent(all));
        }

        public async Task<string> PostText(string path, params (string Name, object Value)[] fields)
            => await (await Post(path, fields)).Content.ReadAsStringAsync();

        /// <summary>A unique suffix of letters only, for names the validation rules allow.</summary>
        public static string Unique() => new string(Guid.NewGuid().ToString("N").Select(c => (char)('a' + c % 26)).Take(8).ToArray());
    }
}
