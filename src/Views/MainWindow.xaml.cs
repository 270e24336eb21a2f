/*
 * Turns dialog results into requests, queues them, and runs them one after another through a
 * shared Grabber. Each result goes to the shared JobHistory, and progress and outcome show in the
 * status text. Requests come either from the add-gallery dialog or from the built-in browser,
 * which passes its page, cookies and address with EntireGallery off.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using ImageResolver.Models;
using ImageResolver.Services;

namespace ImageResolver.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The history lives under the user's application data folder, and the images go under My
    /// Pictures.
    /// </summary>
    readonly JobHistory _history = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImageResolver", "history.json"));
    readonly Grabber    _grabber = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Image Resolver"));
    readonly ObservableCollection<RequestList> _queue = new();
    bool _running;

    public MainWindow()
    {
        InitializeComponent();
        QueueList.ItemsSource = _queue;
        _queue.CollectionChanged += (_, _) =>
            EmptyLabel.Visibility = _queue.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void AddGallery_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddGalleryDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        Enqueue(new RequestList
        {
            Url            = dialog.Url,
            Name           = dialog.GalleryName,
            EntireGallery  = dialog.EntireGallery,
            SkipThumbnails = dialog.SkipThumbnails,
        });
    }

    // Modal, because the browser's Close and Grab set DialogResult.
    void Browser_Click(object sender, RoutedEventArgs e)
    {
        var browser = new BrowserWindow { Owner = this };
        if (browser.ShowDialog() != true) return;
        Enqueue(new RequestList
        {
            Url           = browser.GrabbedUrl,
            Html          = browser.GrabbedHtml,
            Cookies       = browser.Cookies,
            EntireGallery = false,
        });
    }

    void History_Click(object sender, RoutedEventArgs e) => new HistoryWindow(_history) { Owner = this }.Show();

    // Jobs run one at a time; one that fails does not stop the rest.
    async void Enqueue(RequestList request)
    {
        _queue.Add(request);
        // This returns at once when a loop is already running; that loop picks up the new request
        // because it rechecks Count after each job.
        if (_running) return;
        _running = true;
        while (_queue.Count > 0)
        {
            // The job stays in the queue, and so in the visible list, until it finishes. RemoveAt
            // after the try/catch means a failed job is still removed, so the loop moves on.
            var job = _queue[0];
            try
            {
                var record = await _grabber.RunAsync(job, new Progress<string>(text => Status.Text = text));
                _history.Add(record);
                Status.Text = $"Saved {record.Count} images to {record.FolderPath}";
            }
            catch (Exception ex)
            {
                Status.Text = $"Could not grab {job.Url}: {ex.Message}";
            }
            _queue.RemoveAt(0);
        }
        _running = false;
    }
}
