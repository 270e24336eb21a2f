/*
 * Runs Grabber against a local HttpListener that serves a three-page gallery and image bodies
 * whose text names their own path, so a saved file's contents show which address it came from.
 * Each test gets its own port, server and temporary root folder, and Dispose removes them. The
 * tests cover gallery paging and full-size selection, a single page with thumbnails kept, and a
 * browser hand-over with cookies, a failed download and a file name clash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ImageResolver.Models;
using ImageResolver.Services;
using Xunit;

namespace ImageResolver.Tests;

public class GrabberTests : IDisposable
{
    // Page one links thumbnails to full images; "Next" leads to page two, rel="next" to three and back.
    const string PageOne = @"<html><head><title>Holiday</title></head><body>
        <a href=""/img/a.jpg""><img src=""/thumb/a-150x150.jpg""></a>
        <a href=""/img/b.jpg""><img src=""/thumb/b-150x150.jpg""></a>
        <img src=""/img/b-800x600.jpg""><a href=""/gallery/2"">Next &raquo;</a></body></html>";
    const string PageTwo = @"<html><head><link rel=""next"" href=""/gallery/3""></head><body>
        <a href=""/img/c.jpg""><img data-src=""/thumb/c-150x150.jpg"" src=""data:image/gif;base64,R0lGOD""></a>
        <img src=""/img/a-1024x768.jpg""></body></html>";
    /// <summary>
    /// Its rel="next" points back to /gallery/, which was already read, and that ends the page
    /// loop. Photo d has two sizes and no plain copy, so the larger one wins.
    /// </summary>
    const string PageThree = @"<img src=""/img/d-300x200.jpg""><img src=""/img/d-1200x800.jpg""><a rel=""next"" href=""/gallery/"">1</a>";

    readonly HttpListener _server = new();
    readonly Dictionary<string, string> _files = new();
    readonly string _site;
    readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public GrabberTests()
    {
        // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _site = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _files["/gallery/"]  = PageOne;
        _files["/gallery/2"] = PageTwo;
        _files["/gallery/3"] = PageThree;
        foreach (var image in new[] { "/img/a.jpg", "/img/b.jpg", "/img/c.jpg", "/img/a-1024x768.jpg", "/img/b-800x600.jpg",
                                      "/img/d-300x200.jpg", "/img/d-1200x800.jpg", "/thumb/a-150x150.jpg",
                                      "/thumb/b-150x150.jpg", "/thumb/c-150x150.jpg", "/private/x.jpg", "/private/2/x.jpg" })
            _files[image] = "bytes of " + image;
        _server.Prefixes.Add(_site + "/");
        _server.Start();
        // Serving runs in the background until Dispose closes the listener and GetContextAsync
        // fails.
        _ = Task.Run(Serve);
    }

    // Serves _files; /private/ only with the browser's session cookie.
    async Task Serve()
    {
        while (true)
        {
            var context = await _server.GetContextAsync();
            var path = context.Request.Url.AbsolutePath;
            // Paths under /private/ need the cookie session=ok. Anything else unknown gets a 404,
            // which makes the download throw inside Grabber.
            if (_files.TryGetValue(path, out var body) &&
                (!path.StartsWith("/private/") || context.Request.Cookies["session"]?.Value == "ok"))
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _server.Close();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    Dictionary<string, string> Saved(string folder) =>
        Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllText);

    [Fact]
    public async Task EntireGalleryWithSkipThumbnailsSavesEachFullSizePhotoOnce()
    {
        var record = await new Grabber(_root).RunAsync(new RequestList { Url = _site + "/gallery/" });

        Assert.Equal(Path.Combine(_root, "Holiday"), record.FolderPath);
        // The saved files are a.jpg and b.jpg from page one's links, c.jpg from page two's link
        // (its data-src thumbnail is skipped), and d-1200x800.jpg, since 1200×800 beats 300×200.
        // b-800x600 and a-1024x768 lose to their plain copies.
        Assert.Equal(("Holiday", 4), (record.Title, record.Count));
        Assert.Equal(new Dictionary<string, string>
        {
            ["a.jpg"] = "bytes of /img/a.jpg", ["b.jpg"] = "bytes of /img/b.jpg",
            ["c.jpg"] = "bytes of /img/c.jpg", ["d-1200x800.jpg"] = "bytes of /img/d-1200x800.jpg",
        }, Saved(record.FolderPath));
    }

    [Fact]
    public async Task JustThisPageWithoutSkipThumbnailsSavesPageOneThumbnailsToo()
    {
        var record = await new Grabber(_root).RunAsync(new RequestList
            { Url = _site + "/gallery/", Name = "Mine: page", EntireGallery = false, SkipThumbnails = false });

        // Safe replaces the colon with an underscore.
        Assert.Equal(Path.Combine(_root, "Mine_ page"), record.FolderPath);
        // This is page one's document order only, with each thumbnail right after the link it sits
        // in.
        Assert.Equal(new[] { "/img/a.jpg", "/thumb/a-150x150.jpg", "/img/b.jpg", "/thumb/b-150x150.jpg", "/img/b-800x600.jpg" },
                     record.RequestList.Images.Select(url => new Uri(url).AbsolutePath));
        Assert.Equal(5, record.Count);
        Assert.Equal(5, Saved(record.FolderPath).Count);
    }

    [Fact]
    public async Task BrowserHandOverUsesItsPageAndCookiesSkipsFailuresAndNumbersClashes()
    {
        // The cookie's domain is the test host, so the container sends it with the /private/
        // requests.
        var request = new RequestList
        {
            Url = _site + "/gallery/", EntireGallery = false,
            Html = @"<html><head><title>Members</title></head><body><img src=""/private/x.jpg"">
                     <img src=""/missing.jpg""><img src=""/private/2/x.jpg""></body></html>",
            Cookies = new List<Cookie> { new("session", "ok", "/", "127.0.0.1") },
        };
        var progress = new List<string>();
        var record = await new Grabber(_root).RunAsync(request, new SyncProgress(progress.Add));

        // Three images are tried: /missing.jpg returns 404 and is skipped, and the second x.jpg is
        // saved as x (2).jpg.
        Assert.Equal(("Members", 2), (record.Title, record.Count));
        Assert.Equal(new Dictionary<string, string>
        {
            ["x.jpg"] = "bytes of /private/x.jpg", ["x (2).jpg"] = "bytes of /private/2/x.jpg",
        }, Saved(record.FolderPath));
        // The counter reaches 3 of 3 even though only two images were saved.
        Assert.Contains("Saving 3 of 3…", progress);
    }

    // Reports at once, so the test sees every message before the run returns.
    sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
