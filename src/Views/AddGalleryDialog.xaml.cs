/*
 * A modal dialog that collects a gallery URL, an optional name and two checkbox choices. The
 * caller should read the properties only after ShowDialog returns true, which happens once
 * Ok_Click accepts a non-blank URL.
 */
using System.Windows;

namespace ImageResolver.Views;

public partial class AddGalleryDialog : Window
{
    public string Url          { get; private set; } = "";
    public string GalleryName  { get; private set; } = "";
    public bool   EntireGallery { get; private set; } = true;
    public bool   SkipThumbnails { get; private set; } = true;

    public AddGalleryDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => UrlBox.Focus();
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        var url = UrlBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show(this, "Please enter a URL.", "Add gallery");
            return;
        }
        if (!url.StartsWith("http://") &&
            !url.StartsWith("https://"))
            url = "https://" + url;

        Url           = url;
        GalleryName   = NameBox.Text.Trim();
        EntireGallery = ModeGallery.IsChecked == true;
        SkipThumbnails = SkipThumbs.IsChecked == true;
        // Setting DialogResult closes the modal window. The properties above are assigned first,
        // so they are ready when ShowDialog returns true.
        DialogResult  = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
