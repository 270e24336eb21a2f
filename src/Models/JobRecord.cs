/*
 * Describes one finished job for the history: what was fetched, where it was saved and how many
 * images were saved. The JsonIgnore members derive display values from these and stay out of the
 * serialized JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace ImageResolver.Models;

// One entry of the job history.
public class JobRecord
{
    public string      Title       { get; set; } = "";
    public string      SourceUrl   { get; set; } = "";
    public string      FolderPath  { get; set; } = "";
    public DateTime    Started     { get; set; }
    // Images saved.
    public int         Count       { get; set; }
    public bool        IsFavorite  { get; set; }
    public string      Favicon     { get; set; } = "";
    public RequestList RequestList { get; set; } = new();

    [JsonIgnore] public string DisplayTitle   => string.IsNullOrEmpty(Title) ? SourceUrl : Title;
    [JsonIgnore] public string StartedDisplay => Started.ToLocalTime().ToString("g");
    [JsonIgnore] public bool   HasFavicon     => !string.IsNullOrEmpty(Favicon);
    [JsonIgnore] public bool   HasFolder      => !string.IsNullOrEmpty(FolderPath);
    /// <summary>
    /// A Count of 1 gives "", and any other count, 0 included, gives "s".
    /// </summary>
    [JsonIgnore] public string Plural         => Count == 1 ? "" : "s";
}
