using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using ImageResolver.Models;

namespace ImageResolver.Services;

// Finds a job's images, page by page, and saves them one by one into the job's own folder.
public class Grabber
{
    static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };
    // "-300x200" just before the extension marks a resized copy of the same photo.
    static readonly Regex SizeSuffix = new(@"-(\d+)x(\d+)(?=\.[A-Za-z]+([?#]|$))");
    static readonly Regex Unsafe     = new(@"[<>:""/\\|?*\x00-\x1f]");

    readonly string _rootFolder;

    public Grabber(string rootFolder) => _rootFolder = rootFolder;

    public async Task<JobRecord> RunAsync(RequestList request, IProgress<string> progress = null)
    {
        var started = DateTime.Now;
        var cookies = new CookieContainer();
        foreach (var cookie in request.Cookies) cookies.Add(cookie);
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies });

        // The browser's page is read as it was handed over; later pages are fetched.
        var html   = request.Html;
        var images = new List<string>();
        var read   = new HashSet<string>();
        string title = null;
        for (var page = new Uri(request.Url); page != null && read.Add(page.AbsoluteUri); html = null)
        {
            progress?.Report("Reading " + page + "…");
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? await http.GetStringAsync(page));
            title ??= HtmlEntity.DeEntitize(doc.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "").Trim();
            FindImages(doc, page, request.SkipThumbnails, images);
            page = request.EntireGallery ? NextPage(doc, page) : null;
        }
        request.Images = request.SkipThumbnails ? FullSizeOnly(images) : images;

        var name = !string.IsNullOrWhiteSpace(request.Name) ? request.Name
                 : !string.IsNullOrEmpty(title)             ? title
                 : request.SiteDisplay;
        var folder = Path.Combine(_rootFolder, Safe(name));
        Directory.CreateDirectory(folder);

        var saved = 0;
        for (int i = 0; i < request.Images.Count; i++)
        {
            progress?.Report($"Saving {i + 1} of {request.Images.Count}…");
            try
            {
                var bytes = await http.GetByteArrayAsync(request.Images[i]);
                await File.WriteAllBytesAsync(FreePath(folder, request.Images[i]), bytes);
                saved++;
            }
            catch { } // A failed image is skipped; the rest go on.
        }

        return new JobRecord
        {
            Title       = name,
            SourceUrl   = request.Url,
            FolderPath  = folder,
            Started     = started,
            Count       = saved,
            Favicon     = new Uri(new Uri(request.Url), "/favicon.ico").AbsoluteUri,
            RequestList = request,
        };
    }

    // Image links and <img> addresses, in document order, each once in the job.
    static void FindImages(HtmlDocument doc, Uri page, bool skipThumbnails, List<string> images)
    {
        foreach (var node in doc.DocumentNode.Descendants().Where(n => n.Name is "a" or "img"))
        {
            Uri uri;
            if (node.Name == "a")
            {
                uri = Resolve(page, node.GetAttributeValue("href", null));
                if (uri == null || !IsImageFile(uri)) continue;
            }
            else
            {
                var src = node.GetAttributeValue("data-src", null) ?? node.GetAttributeValue("src", null);
                if (src == null || src.StartsWith("data:")) continue;
                uri = Resolve(page, src);
                // A thumbnail that links to its image: the linked file is the one saved.
                if (uri == null || skipThumbnails && node.Ancestors("a").Any(a =>
                        Resolve(page, a.GetAttributeValue("href", null)) is Uri target && IsImageFile(target)))
                    continue;
            }
            if (!images.Contains(uri.AbsoluteUri)) images.Add(uri.AbsoluteUri);
        }
    }

    // rel="next" on a <link> or an <a>, else an <a> whose text starts with "Next".
    static Uri NextPage(HtmlDocument doc, Uri page)
    {
        var nodes = doc.DocumentNode.Descendants().Where(n => n.Name is "a" or "link").ToList();
        var next  = nodes.FirstOrDefault(n => n.GetAttributeValue("rel", "").Split(' ').Contains("next"))
                 ?? nodes.FirstOrDefault(n => n.Name == "a" && HtmlEntity.DeEntitize(n.InnerText).Trim().StartsWith("Next"));
        return next == null ? null : Resolve(page, next.GetAttributeValue("href", null));
    }

    // Of the copies that differ only by their size, the one without a size is kept, else the largest.
    static List<string> FullSizeOnly(List<string> images)
    {
        var best = new Dictionary<string, string>();
        foreach (var url in images)
        {
            var key = SizeSuffix.Replace(url, "");
            if (!best.TryGetValue(key, out var kept) || Area(url) > Area(kept)) best[key] = url;
        }
        return images.Where(url => best[SizeSuffix.Replace(url, "")] == url).ToList();
    }

    static long Area(string url)
    {
        var m = SizeSuffix.Match(url);
        return m.Success ? long.Parse(m.Groups[1].Value) * long.Parse(m.Groups[2].Value) : long.MaxValue;
    }

    static Uri Resolve(Uri page, string href) =>
        href != null && Uri.TryCreate(page, HtmlEntity.DeEntitize(href).Trim(), out var uri) ? uri : null;

    static bool IsImageFile(Uri uri) =>
        ImageExtensions.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant());

    static string Safe(string name)
    {
        var safe = Unsafe.Replace(name, "_").Trim(' ', '.');
        return safe == "" ? "image" : safe;
    }

    // The address's file name, numbered " (2)", " (3)"… when the folder already holds it.
    static string FreePath(string folder, string url)
    {
        var file = Safe(Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)));
        var path = Path.Combine(folder, file);
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(file)} ({n}){Path.GetExtension(file)}");
        return path;
    }
}
