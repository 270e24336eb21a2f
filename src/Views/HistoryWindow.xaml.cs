/*
 * Lists the shared JobHistory records and lets the user open a job's folder, copy its source URL,
 * remove one entry or clear them all. The list binds straight to the Records collection, and its
 * CollectionChanged event drives Refresh. As a result, the subtitle count and the empty label
 * follow changes made here or by any other holder of the history.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ImageResolver.Models;
using ImageResolver.Services;

namespace ImageResolver.Views;

public partial class HistoryWindow : Window
{
    readonly JobHistory _history;

    public HistoryWindow(JobHistory history)
    {
        InitializeComponent();

        _history = history;
        // Binding the live collection means removals and clears show up without resetting
        // ItemsSource.
        HistoryList.ItemsSource = _history.Records;
        // The subscription is dropped on close, so the shared history does not keep a closed window.
        NotifyCollectionChangedEventHandler onChanged = (_, _) => Refresh();
        _history.Records.CollectionChanged += onChanged;
        Closed += (_, _) => _history.Records.CollectionChanged -= onChanged;
        Refresh();
    }

    void Refresh()
    {
        var n = _history.Records.Count;
        // For example, 1 record gives "1 job recorded", 3 give "3 jobs recorded", and 0 clears the
        // subtitle and shows the empty label instead.
        Subtitle.Text = n == 0 ? "" : $"{n} job{(n == 1 ? "" : "s")} recorded";
        EmptyLabel.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    JobRecord Selected => HistoryList.SelectedItem as JobRecord;

    // Show the downloaded folder in Explorer.
    void Open_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r == null) return;

        var folder = r.FolderPath;
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            // The path is quoted so that folders with spaces reach Explorer as a single argument.
            Process.Start("explorer.exe", "\"" + folder + "\"");
            return;
        }
        MessageBox.Show(this, "That folder no longer exists.", "Job history");
    }

    void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r != null && !string.IsNullOrEmpty(r.SourceUrl))
            Clipboard.SetText(r.SourceUrl);
    }

    void RemoveEntry_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        // The change goes through JobHistory, and the resulting CollectionChanged event updates
        // both the list and the counts.
        if (r != null) _history.Remove(r);
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_history.Records.Count == 0) return;
        var r = MessageBox.Show(this,
            "Clear the entire download history?\n\n" +
            "(This only clears the history list — your downloaded files are not touched.)",
            "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r == MessageBoxResult.Yes) _history.Clear();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
