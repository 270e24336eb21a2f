/*
 * A modal browser built on WebView2 with a throw-away profile folder, where the user opens a
 * gallery page, logs in if needed, and hands the page back to the caller. OnLoaded starts the
 * browser core, wires its navigation events to SetLoading and UpdateChrome, and shows the inline
 * start page. The toolbar handlers go through Navigate or through the WebView's own history.
 * Grab_Click scrolls the page so lazy images load, captures the URL, the serialized DOM and the
 * cookies into public properties, then closes with DialogResult true. Closing disposes the WebView
 * and deletes its profile folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ImageResolver.Views;

public partial class BrowserWindow : Window
{
    /// <summary>
    /// GrabbedUrl, GrabbedHtml and Cookies are filled only by a successful Grab_Click. After a
    /// cancel they stay null and empty.
    /// </summary>
    public string              GrabbedUrl   { get; private set; }
    public string              GrabbedHtml  { get; private set; }
    public List<Cookie>        Cookies      { get; } = new();
    /// <summary>
    /// Holds the page address only for http and https pages. The start page leaves it empty.
    /// </summary>
    public string              CurrentUrl   { get; private set; } = "";

    /// <summary>
    /// Set by navigation events, and read by Reload_Click to decide between stopping and reloading.
    /// </summary>
    bool    _loading;
    readonly string _userDataFolder;

    // Shown until the user navigates anywhere.
    const string StartPage = @"<!doctype html><html><head><meta charset='utf-8'><style>
      html,body{height:100%;margin:0;font-family:'Segoe UI',Arial,sans-serif;color:#1b1d22;
        background:radial-gradient(120% 90% at 20% 0%,#f3f2ff,#eef4fb 60%,#eaf0f7);}
      .wrap{height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;padding:24px;}
      .logo{width:78px;height:78px;border-radius:22px;background:linear-gradient(135deg,#5b4be0,#22b8d6);
        display:flex;align-items:center;justify-content:center;box-shadow:0 16px 40px rgba(60,50,150,.28);}
      .logo svg{width:40px;height:40px;fill:#fff}
      h1{font-size:30px;margin:22px 0 4px;letter-spacing:-.5px}
      .sub{color:#5b6270;font-size:15px;max-width:520px}
      .steps{margin-top:26px;display:flex;gap:14px;flex-wrap:wrap;justify-content:center;max-width:720px}
      .card{background:#fff;border:1px solid #e2e5ec;border-radius:14px;padding:16px 18px;width:200px;text-align:left;
        box-shadow:0 8px 22px rgba(20,25,45,.06)}
      .n{width:24px;height:24px;border-radius:50%;background:#5b4be0;color:#fff;font-weight:700;font-size:13px;
        display:flex;align-items:center;justify-content:center;margin-bottom:8px}
      .card b{display:block;font-size:14px;margin-bottom:2px}
      .card span{color:#5b6270;font-size:12.5px}
      .foot{margin-top:26px;color:#8b90a6;font-size:12px}
    </style></head><body><div class='wrap'>
      <div class='logo'><svg viewBox='0 0 24 24'><path d='M5 4h14a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zm0 2v9l4-4 3 3 3-4 4 5V6H5z'/><circle cx='9' cy='9' r='1.6'/></svg></div>
      <h1>Welcome to the Image&nbsp;Resolver Browser</h1>
      <div class='sub'>A private, built-in browser for sites that need a login or block ordinary downloaders.
        Nothing is saved — cookies and history are wiped when you close this window.</div>
      <div class='steps'>
        <div class='card'><div class='n'>1</div><b>Go to the gallery</b><span>Type or paste its address in the bar above and press Enter.</span></div>
        <div class='card'><div class='n'>2</div><b>Log in if asked</b><span>Sign in just like normal — it only lasts for this session.</span></div>
        <div class='card'><div class='n'>3</div><b>Grab images</b><span>Press <b>Grab images</b> and they drop straight into the download queue.</span></div>
      </div>
      <div class='foot'>Image Resolver · private session</div>
    </div></body></html>";

    public BrowserWindow()
    {
        InitializeComponent();
        // A throw-away profile of this window's own, deleted again in OnClosed.
        _userDataFolder = Path.Combine(Path.GetTempPath(), "ImageResolver-" + Guid.NewGuid().ToString("N"));
        // Must be assigned before the core is created in OnLoaded, or the default shared profile
        // would be used instead of this temporary folder.
        Web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = _userDataFolder };
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the browser process. Until this completes, CoreWebView2 is null, which is
            // why the later handlers null-check it.
            await Web.EnsureCoreWebView2Async();
            var core = Web.CoreWebView2;

            // Keep it off disk as much as we can: no autosaved forms/passwords.
            try { core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; } catch { }
            // Each setting sits in its own try, so a runtime that rejects one of them does not
            // abort startup.
            try { core.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Strict; } catch { }

            // Every source change or finished navigation refreshes the address bar, buttons and
            // lock icon through UpdateChrome.
            core.SourceChanged             += (_, _) => UpdateChrome();
            core.NavigationStarting        += (_, _) => SetLoading(true);
            core.NavigationCompleted       += (_, _) => { SetLoading(false); UpdateChrome(); };
            core.DocumentTitleChanged      += (_, _) =>
                Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Built-in browser — Image Resolver"
                                                                      : core.DocumentTitle + " — Image Resolver";

            // "target=_blank" links shouldn't silently die in the hidden WebView window.
            core.NewWindowRequested += (_, args) => { args.Handled = true; if (!string.IsNullOrEmpty(args.Uri)) core.Navigate(args.Uri); };

            // Start absolutely clean — throw away anything left from last time.
            try { await core.Profile.ClearBrowsingDataAsync(); } catch { }

            // The start page is loaded from a string and has no http address, so UpdateChrome
            // leaves Grab disabled until the user goes to a real site.
            core.NavigateToString(StartPage);
            UpdateChrome();
            // Focusing at ApplicationIdle lets the window finish layout first, so the focus and
            // caret placement are not lost.
            Dispatcher.BeginInvoke(new Action(() => { Address.Focus(); Address.CaretIndex = Address.Text.Length; }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The built-in browser couldn't start. This build ships the Microsoft Edge " +
                "WebView2 runtime, so this is unusual.\n\nDetails: " + ex.Message,
                "Built-in browser", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Closing here still runs OnClosed, so the temporary profile folder is removed even
            // when startup fails.
            Close();
        }
    }

    void OnClosed(object sender, EventArgs e)
    {
        // Leave no trace.
        try { Web.Dispose(); } catch { }
        // The WebView is disposed first so its browser process lets go of the profile folder. If
        // the delete still fails, the error is swallowed.
        try { if (Directory.Exists(_userDataFolder)) Directory.Delete(_userDataFolder, true); } catch { }
    }

    // ---------------------------------------------------------------- chrome

    void SetLoading(bool loading)
    {
        // The reload button doubles as a stop button while a load is in progress.
        _loading = loading;
        LoadBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        BtnReload.Content  = loading ? "\uE711" : "\uE72C";
        BtnReload.ToolTip  = loading ? "Stop" : "Reload";
    }

    void UpdateChrome()
    {
        // Source is null before any navigation. The empty string then counts as not a web page.
        var url = Web.Source?.ToString() ?? "";
        var isWeb = url.StartsWith("http://") ||
                    url.StartsWith("https://");

        CurrentUrl = isWeb ? url : "";
        // Leaves the text alone while the user is typing, so a redirect does not overwrite a
        // half-typed address.
        if (!Address.IsKeyboardFocused) Address.Text = CurrentUrl;

        // Lock icon for https, plain info icon otherwise.
        SecIcon.Text = url.StartsWith("https://") ? "\uE72E" : "\uE774";

        // Grabbing is allowed only on http or https pages, not on the start page.
        GrabBtn.IsEnabled   = isWeb;
        BtnBack.IsEnabled   = Web.CanGoBack;
        BtnFwd.IsEnabled    = Web.CanGoForward;
    }

    void Navigate(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        url = url.Trim();
        if (!url.StartsWith("http://") &&
            !url.StartsWith("https://"))
            url = "https://" + url;

        Address.Text = url;
        SetLoading(true);
        Info.Text = "Loading…";
        // new Uri throws on text it cannot parse. The catch undoes the loading state that was set
        // just above.
        try { Web.Source = new Uri(url); }
        catch { SetLoading(false); Info.Text = "That doesn't look like a valid address."; }
    }

    void Go_Click(object sender, RoutedEventArgs e) => Navigate(Address.Text);

    void Address_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Navigate(Address.Text);
    }

    void Back_Click(object sender, RoutedEventArgs e)    { if (Web.CanGoBack)    Web.GoBack(); }
    void Forward_Click(object sender, RoutedEventArgs e) { if (Web.CanGoForward) Web.GoForward(); }
    void Reload_Click(object sender, RoutedEventArgs e)
    {
        // While loading, the button stops the navigation. The NavigationCompleted event that
        // follows then clears the loading state.
        if (_loading) { Web.CoreWebView2?.Stop(); return; }
        Web.Reload();
    }
    void Home_Click(object sender, RoutedEventArgs e)
    {
        // The address is cleared and focused so the user can type a new one straight away.
        Web.CoreWebView2?.NavigateToString(StartPage);
        Address.Text = "";
        Address.Focus();
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    // -------------------------------------------------------------- grabbing

    async void Grab_Click(object sender, RoutedEventArgs e)
    {
        // The core is missing if startup has not finished or has failed. In that case there is
        // nothing to read.
        if (Web.CoreWebView2 == null) return;
        try
        {
            // Disabled so a second click cannot start a parallel grab. It is turned back on only
            // on failure, because success closes the window.
            GrabBtn.IsEnabled = false;
            Info.Text = "Loading all images (scrolling the page)…";

            // Many galleries only put images in the page once you scroll — step down
            // through the whole page first so everything has been fetched.
            for (int i = 0; i < 15; i++)
            {
                // Each step moves at least 500 px, or one viewport if that is taller. With a 900
                // px viewport, 15 steps cover 13,500 px, with 15 × 180 ms = 2.7 s of pauses.
                await Web.CoreWebView2.ExecuteScriptAsync("window.scrollBy(0, Math.max(500, window.innerHeight));");
                await Task.Delay(180);
            }
            // A final jump to the very bottom reaches pages longer than the stepped distance, and
            // the 500 ms wait lets the last images load.
            await Web.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight);");
            await Task.Delay(500);
            await Web.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, 0);");
            await Task.Delay(150);

            Info.Text = "Reading page…";

            var url = Web.Source?.ToString() ?? "";
            // ExecuteScriptAsync returns its result as JSON, so the HTML arrives as a quoted,
            // escaped string literal. Deserializing unquotes it, and a JSON null becomes an empty
            // string.
            var html = JsonSerializer.Deserialize<string>(
                await Web.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML")) ?? "";

            // .NET's HttpClient never sees these browser cookies, which is the whole
            // reason this window exists — hand them over.
            var cookieList = await Web.CoreWebView2.CookieManager.GetCookiesAsync(url);
            foreach (var c in cookieList)
            {
                try
                {
                    // A cookie with no path is treated as valid for the whole site.
                    var path = string.IsNullOrEmpty(c.Path) ? "/" : c.Path;
                    // The System.Net.Cookie constructor throws on names or values it rejects. The
                    // surrounding catch drops just that cookie and keeps the rest.
                    Cookies.Add(new System.Net.Cookie(c.Name, c.Value, path, c.Domain));
                }
                catch { }
            }

            // These are assigned before DialogResult, which closes the window, so the caller sees
            // them once ShowDialog returns true.
            GrabbedUrl  = url;
            GrabbedHtml = html;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the reason shown, and the user can retry.
            Info.Text = "Could not read the page: " + ex.Message;
            GrabBtn.IsEnabled = true;
        }
    }
}
