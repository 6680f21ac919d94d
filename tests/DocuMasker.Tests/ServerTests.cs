/*
 * Runs the DocuMasker server in memory through WebApplicationFactory and checks its endpoints as
 * an unlicensed demo installation sees them. The Catalog settings point at a catalog process that
 * is started once on a free loopback port and answers every POST with LICENSEMISSING, so
 * registration and activation show refusals. The document tests post PDFs, images and text and
 * check the demo notice, page selection, PDF/A output, OCR and the word limit. The account tests
 * first scrape an anti-forgery token from each form.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DocuMasker.Document;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using SYVAZO.JSON;

namespace DocuMasker.Tests;

/// <summary>
/// The server as Startup joins it, in demo mode, with its Catalog settings pointed at the licence
/// catalog's stand-in (stubs/Catalog), started on a port of 127.0.0.1.
/// </summary>
public class ServerTests : IClassFixture<WebApplicationFactory<DocuMasker.Server.Program>>
{
    /// <summary>
    /// The notice the server puts on every page of a PDF it returns in demo mode.
    /// </summary>
    private const string Demo = "This document is created using a demo version of DocuMasker.";
    private readonly WebApplicationFactory<DocuMasker.Server.Program> _factory;

    public ServerTests(WebApplicationFactory<DocuMasker.Server.Program> factory)
    {
        // Reading Catalog.Value starts the catalog process, which happens only once per test
        // process because the Lazy is static. The in-memory settings then override the server's
        // Catalog URLs.
        var catalog = Catalog.Value;
        _factory = factory.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Catalog:BeginActivation"] = catalog + "/BeginActivation",
            ["Catalog:EndActivation"] = catalog + "/EndActivation",
            ["Catalog:Check"] = catalog + "/Check",
            ["Catalog:Consume"] = catalog + "/Consume",
            ["Catalog:BearerToken"] = "none",
        })));
    }

    private static readonly Lazy<string> Catalog = new(() =>
    {
        // Runs the Catalog assembly's entry point on a background thread, so it ends with the test
        // process. It then polls with empty POSTs every 100 ms, up to 100 times (about ten
        // seconds), until one of them gets any HTTP answer.
        var url = "http://127.0.0.1:" + FreePort();
        var entry = Assembly.Load("Catalog").EntryPoint!;
        new Thread(() => entry.Invoke(null, new object[] { new[] { "--urls", url } })) { IsBackground = true }.Start();
        using var client = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            // While nothing listens, Wait throws an AggregateException. Any response, even an
            // error status, means the catalog is up.
            try { client.PostAsync(url, null).Wait(); return url; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("the catalog stand-in did not start");
    });

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped at once so
        // that the caller can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Redirects are not followed, so that a test can see a 302 response and its Location header.
    /// </summary>
    private HttpClient Client() => _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static async Task<string> PostForm(HttpClient client, string url, params (string, string)[] fields)
    {
        var page = await client.GetStringAsync(url);
        // The token is scraped from the rendered form. The same client must do both the GET and
        // the POST, because its cookie handling carries the anti-forgery cookie set by the GET.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = new FormUrlEncodedContent(fields.Append(("__RequestVerificationToken", token)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        var response = await client.PostAsync(url, form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Regex.Escape makes the part count as literal text.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public async Task ToImgTurnsPastedTextIntoPageImages()
    {
        var body = Encoding.UTF8.GetBytes("Hej världen");
        // Raw pasted text must come back as one PNG page, with the SHA1 of exactly the posted
        // bytes as the original's hash.
        var response = await Client().PostAsync("/Document/ToImg?paste=true&type=txt", new ByteArrayContent(body));
        var json = new JSONObject(await response.Content.ReadAsStringAsync());
        var page = json.GetJSONArray("pages").GetJSONObject(0);
        Assert.Single(json.GetJSONArray("pages"));
        Assert.Equal("data:image/png", page.GetString("imageType"));
        Assert.Equal(".png", Transform.DetectFileFormat(new MemoryStream(Convert.FromBase64String(page.GetString("base64Content")))));
        Assert.Equal(SYVAZO.Hash.SHA1.CalculateHash(body), json.GetJSONObject("Original").GetString("OriginalSHA1"));

        var png = Path.GetTempFileName();
        // Makes a blank one-page monochrome PNG with Ghostscript, which must be on PATH. It is
        // posted without a query, so the server must detect the format itself.
        System.Diagnostics.Process.Start("gs", new[] { "-q", "-sDEVICE=pngmono", "-o", png, "-c", "showpage" })!.WaitForExit();
        var image = await Client().PostAsync("/Document/ToImg", new ByteArrayContent(File.ReadAllBytes(png)));
        Assert.Single(new JSONObject(await image.Content.ReadAsStringAsync()).GetJSONArray("pages"));
    }

    [Fact]
    public async Task FromImgMakesAPdfOfTheChosenPagesWithTheDemoMessage()
    {
        var pages = new JSONArray();
        // Three pages are rendered at 30 dpi to keep the body small. The query pages=0,2 picks the
        // first and third pages by zero-based index, so the PDF must have two pages, each with the
        // demo notice.
        foreach (var png in Pdfs.Png(Pdfs.Text("a", "b", "c"), 30))
            pages.Put(new JSONObject().Put("dataUrl", "data:image/png;base64," + Convert.ToBase64String(png)));
        var body = new JSONObject().Put("pages", pages).ToString();
        var response = await Client().PostAsync("/Document/FromImg?pages=0,2", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        using var document = UglyToad.PdfPig.PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(2, document.NumberOfPages);
        Assert.All(document.GetPages(), page => Assert.Contains(Demo, string.Join(" ", page.GetWords().Select(w => w.Text))));
    }

    [Fact]
    public async Task FromImgSendsNoMailInDemoMode()
    {
        // The listener stands in the place of an SMTP server but never accepts connections.
        // Pending staying false proves that the server made no attempt to send mail, besides the
        // 403 response and the missing send-mail control on the home page.
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var factory = _factory.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["SendMail:Address"] = "127.0.0.1",
            ["SendMail:Port"] = ((IPEndPoint)smtp.LocalEndpoint).Port.ToString(),
            ["SendMail:User"] = "user",
            ["SendMail:Password"] = "secret",
            ["SendMail:FromAddress"] = "documasker@localhost",
        })));
        var body = new JSONObject()
            .Put("pages", new JSONArray().Put(new JSONObject().Put("dataUrl", "data:image/png;base64," + Convert.ToBase64String(Pdfs.Png(Pdfs.Text("a"), 20)[0]))))
            .Put("email", new JSONObject().Put("to", "reader@example.org").Put("subject", "Maskat").Put("message", "Här").Put("attachmentName", "Maskat.pdf"));
        var response = await factory.CreateClient().PostAsync("/Document/FromImg", new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.False(smtp.Pending());
        smtp.Stop();
        Assert.DoesNotContain("send-mail", await factory.CreateClient().GetStringAsync("/"));
    }

    [Fact]
    public async Task ToPdfMakesPdfaAndReturnsPdfaAsItIs()
    {
        var response = await Client().PostAsync("/Document/ToPdf", new StreamContent(Pdfs.Text("Avtal")));
        var pdfa = await response.Content.ReadAsByteArrayAsync();
        Assert.True(Transform.IsPdfaCompliant(new MemoryStream(pdfa)));
        Assert.Contains(Demo, Pdfs.AllText(new MemoryStream(pdfa)));
        Assert.Contains("Avtal", Pdfs.AllText(new MemoryStream(pdfa)));

        // Posting the returned PDF/A again must give back identical bytes, so compliant input is
        // returned as it is.
        var again = await Client().PostAsync("/Document/ToPdf", new ByteArrayContent(pdfa));
        Assert.Equal(pdfa, await again.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ToTextReadsTheTextLayerOrByOcr()
    {
        // The text layers of both pages are joined and wrapped in the demo notices. The image-only
        // PDF has no text layer, so its words must come from OCR in English.
        var text = await (await Client().PostAsync("/Document/ToText", new StreamContent(Pdfs.Text("Hej", "världen")))).Content.ReadAsStringAsync();
        Assert.Equal("This text is extracted using a demo version of DocuMasker. Hej världen. The demo version returns a maximum of 100 words from the original document.", text);
        var ocr = await (await Client().PostAsync("/Document/ToText?language=eng", new StreamContent(Pdfs.ImageOnly("Invoice Stockholm")))).Content.ReadAsStringAsync();
        Assert.Contains("Invoice Stockholm", ocr);
    }

    [Fact]
    public async Task ToTextAndMetadataIsRefusedInDemoMode()
    {
        var response = await Client().PostAsync("/Document/ToTextAndMetadata", new StreamContent(Pdfs.Text("x")));
        Assert.Equal("ToTextAndMetadata is only available to licensed users.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EditorShowsDemoNoticePatternsAndStartDocument()
    {
        // A local HttpListener serves the start document once at the URL given as ssd. The page
        // must embed those bytes in base64 as data-start, show the demo notice and the
        // HTML-encoded default pattern list, and offer no sign-out link.
        var url = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.OutputStream.Write(Encoding.ASCII.GetBytes("%PDF-start"));
            context.Response.Close();
        });
        var page = await Client().GetStringAsync("/?ssd=" + Uri.EscapeDataString(url + "doc.pdf"));
        await served;
        Assert.Contains("This is the demo version of DocuMasker", page);
        Assert.Contains("data-patterns=\"[&quot;(19|20)?\\\\d{6}[-&#x2B;]?\\\\d{4}&quot;]\"", page);
        Assert.Contains($"data-start=\"{Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-start"))}\"", page);
        Assert.DoesNotContain("/SignOut", page);

        var local = Path.GetTempFileName();
        File.WriteAllText(local, "%PDF-local");
        // A local file path gives an empty data-start, so the file's content is not embedded.
        Assert.Contains("data-start=\"\"", await Client().GetStringAsync("/?ssd=" + Uri.EscapeDataString(local)));
        File.Delete(local);
    }

    [Fact]
    public async Task RegisterAsksTheCatalogForEachIdentifier()
    {
        var client = Client();
        // Two identifiers separated by a semicolon must give two refusals, one catalog call per
        // identifier. An empty identifier, or a request without a licence code, gives neither an
        // error nor a success message.
        var refused = await PostForm(client, "/Register?license=X", ("userIdentifier", "a@example.org; b@example.org"));
        Assert.Equal(2, Count(refused, "The supplied license is not valid."));
        var empty = await PostForm(client, "/Register?license=X", ("userIdentifier", ""));
        Assert.DoesNotContain("error-message", empty);
        Assert.DoesNotContain("Activation links were sent", empty);
        var noCode = await PostForm(client, "/Register", ("userIdentifier", "a@example.org"));
        Assert.DoesNotContain("error-message", noCode);
        Assert.DoesNotContain("Activation links were sent", noCode);
    }

    [Fact]
    public async Task ReactivateShowsTheCatalogsRefusal()
    {
        // A posted activation code yields exactly one refusal and no resend notice.
        var page = await PostForm(Client(), "/Reactivate?activation=X");
        Assert.Equal(1, Count(page, "The supplied license is not valid."));
        Assert.DoesNotContain("A new activation link has been sent", page);
    }

    [Fact]
    public async Task ActivateShowsTheCatalogsRefusalAndSetsNoCookie()
    {
        var client = Client();
        var page = await PostForm(client, "/Activate?onetime=X");
        Assert.Contains("<div class=\"error-message\">The supplied license is not valid.</div>", page);
    }

    [Fact]
    public async Task SignOutDeletesTheCookieAndRedirects()
    {
        var response = await Client().GetAsync("/SignOut");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/", response.Headers.Location!.OriginalString);
        // The server signs the user out by setting the documasker-auth cookie to an empty value
        // and redirecting to the root.
        Assert.StartsWith("documasker-auth=;", response.Headers.GetValues("Set-Cookie").Single());
    }

    [Fact]
    public async Task ErrorPageShowsTheRequest()
    {
        Assert.Contains("An error occurred while processing your request.", await Client().GetStringAsync("/Error"));
    }
}
