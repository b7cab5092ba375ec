/*
 * Lets the user choose a site identifier in GUID form, prefilled with a newly generated one that
 * can be regenerated, pasted or typed. Generating and pasting run validation at once, which
 * toggles an error message and the border color. Save validates again before parsing, exit closes
 * unconfirmed, and restore closes with only the restore flag set.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AlveTia.App.Helpers;

namespace AlveTia.App.Views;

public partial class SiteIdDialog : Window
{
    public bool IsConfirmed { get; private set; }
    public bool IsRestoreRequested { get; private set; }
    public Guid ResultSiteId { get; private set; } = Guid.Empty;

    public SiteIdDialog()
    {
        InitializeComponent();
        GenerateNewSiteId();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        IsRestoreRequested = true;
        Close();
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        GenerateNewSiteId();
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only clipboard text is ignored; otherwise the trimmed text is validated
        // immediately so the error display matches it.
        if (ClipboardHelper.TryGetText(out var text) && !string.IsNullOrWhiteSpace(text))
        {
            TxtSiteId.Text = text.Trim();
            ValidateApi();
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ValidateApi())
        {
            // Parse cannot fail here because the same text just passed TryParse.
            ResultSiteId = Guid.Parse(TxtSiteId.Text);
            IsConfirmed = true;
            Close();
        }
    }

    private bool ValidateApi()
    {
        if (Guid.TryParse(TxtSiteId.Text, out _))
        {
            TxtError.Visibility = Visibility.Collapsed;
            TxtSiteId.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3f3f46"));
            return true;
        }
        else
        {
            TxtError.Text = "Invalid GUID format. e.g. xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx";
            TxtError.Visibility = Visibility.Visible;
            TxtSiteId.BorderBrush = System.Windows.Media.Brushes.Red;
            return false;
        }
    }
    
    private void GenerateNewSiteId()
    {
        TxtSiteId.Text = Guid.NewGuid().ToString();
        ValidateApi();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
