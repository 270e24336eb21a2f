using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;

namespace ImageResolver.Models;

// What one job was asked to fetch.
public class RequestList
{
    public string       Url            { get; set; } = "";
    public string       Name           { get; set; } = "";
    public bool         EntireGallery  { get; set; } = true;
    public bool         SkipThumbnails { get; set; } = true;
    // The image addresses the job found.
    public List<string> Images         { get; set; } = new();

    // Handed over by the built-in browser; never written to disk, the session is private.
    [JsonIgnore] public string       Html    { get; set; }
    [JsonIgnore] public List<Cookie> Cookies { get; set; } = new();

    [JsonIgnore]
    public string SiteDisplay
    {
        get
        {
            var host = Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host : "";
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }
    }
}
