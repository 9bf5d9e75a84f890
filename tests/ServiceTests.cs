/*
 * Starts the sample service in-process on port 8091 from the static constructor, so it runs once
 * before any test. Each request is a GET with one header, by default Sam's Basic credentials, and
 * Check asserts the status code and a substring of the body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Web.Security;
using Xunit;

public class ServiceTests {
    static readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8091/") };
    static readonly string sam = Basic("Sam", "secret");
    static ServiceTests() { Example.Program.Start("http://127.0.0.1:8091/"); }

    /// <summary>
    /// Base64-encodes "user:password" after the scheme, so Basic("Sam", "secret") gives "Basic
    /// U2FtOnNlY3JldA==".
    /// </summary>
    static string Basic(string user, string password) => "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
    /// <summary>
    /// The ticket's user data carries the logon parameters as name=value lines, the format
    /// SettingsStorageOnString parses.
    /// </summary>
    static string Ticket(string password) => FormsAuthentication.Encrypt(new FormsAuthenticationTicket(1, "Sam", DateTime.Now, DateTime.Now.AddHours(1), false, "UserName=Sam\nPassword=" + password));
    static HttpResponseMessage Get(string path, string header = "Authorization", string value = null) {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.TryAddWithoutValidation(header, value ?? sam);
        return client.SendAsync(request).Result;
    }
    static HttpResponseMessage Check(int status, string text, HttpResponseMessage response) {
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Contains(text, response.Content.ReadAsStringAsync().Result);
        return response;
    }

    [Fact]
    public void BasicLogonFromHeaderOrQuery() {
        Check(200, "\"Name\":\"Bob Stone\"", Get("Contact"));
        // Header "X" with an empty value keeps Authorization off the request, so the credentials
        // come only from the query string.
        Check(200, "\"Name\":\"Ann Lee\"", Get("Contact?Authorization=" + Uri.EscapeDataString(sam), "X", ""));
        Assert.Equal("Basic", Check(401, "", Get("Contact", value: Basic("Sam", "wrong"))).Headers.WwwAuthenticate.ToString());
        Check(401, "Incorrect Authorization header", Get("Contact", value: "Bearer x"));
    }
    [Fact]
    public void CookieLogon() {
        Check(200, "Ann Lee", Get("Contact", "authCookie", Ticket("secret")));
        Check(200, "Ann Lee", Get("Contact?authCookie=" + Uri.EscapeDataString(Ticket("secret")), "X", ""));
        Check(401, "", Get("Contact", "authCookie", Ticket("wrong")));
        Check(401, "Incorrect authCookie", Get("Contact", "authCookie", "no ticket"));
    }
    [Fact]
    public void ReadRightsAndErrors() {
        Check(200, "Ann Lee", Get("Contact", value: Basic("Guest", "guest")));
        Check(403, "denied", Get("Document", value: Basic("Guest", "guest")));
        Check(404, "Contact(99)", Get("Contact(99)"));
        // int.Parse on "x" throws a FormatException, which is no DataServiceException, so the
        // status falls back to 500.
        Check(500, "format", Get("Contact(x)"));
    }
    [Fact]
    public void PropertiesAndStreams() {
        // Photo is absent because ToEntity skips byte[] members, which are served only through
        // $value.
        Check(200, "{\"Name\":\"Ann Lee\",\"FavoriteColor\":-12156236,\"Initials\":\"AL\",\"Oid\":1}", Get("Contact(1)"));
        HttpResponseMessage document = Check(200, "Sales rose", Get("Document(1)/Content/$value"));
        Assert.Equal("text/plain", document.Content.Headers.ContentType.MediaType);
        Assert.Equal("attachment; filename=\"Q3 \\\"final\\\".txt\"", document.Content.Headers.ContentDisposition.ToString());
        Assert.Equal("image/png", Get("Contact(1)/Photo/$value").Content.Headers.ContentType.MediaType);
    }
}
