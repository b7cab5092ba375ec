/*
 * Builds a live preview of renaming the selected devices from a text pattern, and on confirmation
 * returns the rows that can be applied and the pattern to the caller. Each edit of the pattern box
 * calls BulkDeviceRenamePlanner.BuildPlan with the selected devices and the existing names. It
 * then refills the bound PreviewItems collection and updates the summary and the Apply button.
 * Apply reads only the most recent plan, so what is returned always matches the preview on screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlveTia.App.Helpers;

namespace AlveTia.App.Views;

public partial class BulkRenameDevicesDialog : Window
{
    private readonly IReadOnlyList<BulkDeviceRenameDevice> _selectedDevices;
    private readonly IReadOnlyList<BulkDeviceRenameExistingName> _existingDevices;
    /// <summary>
    /// Starts as an empty plan so the field is never null before the first UpdatePreview.
    /// </summary>
    private BulkDeviceRenamePlan _currentPlan = new(Array.Empty<BulkDeviceRenamePreview>());

    public BulkRenameDevicesDialog(
        IReadOnlyList<BulkDeviceRenameDevice> selectedDevices,
        IReadOnlyList<BulkDeviceRenameExistingName> existingDevices)
    {
        InitializeComponent();
        _selectedDevices = selectedDevices;
        _existingDevices = existingDevices;
        DataContext = this;

        SubtitleTextBlock.Text = $"Preview rename results for {selectedDevices.Count:N0} selected device(s).";
        PatternTextBox.Text = "{zone} {type} {index}";
        UpdatePreview();
    }

    public ObservableCollection<BulkDeviceRenamePreview> PreviewItems { get; } = new();
    public IReadOnlyList<BulkDeviceRenamePreview> AppliedItems { get; private set; } = [];
    /// <summary>
    /// Keeps this default unless Apply is clicked, so after Cancel callers read "{name}" rather
    /// than the typed pattern.
    /// </summary>
    public string Pattern { get; private set; } = "{name}";

    private void PatternTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Skipped rows are dropped, so with 5 devices of which 2 are skipped the caller receives 3
        // items.
        AppliedItems = _currentPlan.Items.Where(item => item.CanApply).ToList();
        Pattern = PatternTextBox.Text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void UpdatePreview()
    {
        // TextChanged can fire while InitializeComponent is still creating controls; returning
        // early avoids a null reference, and the constructor's own call builds the first preview.
        if (PatternTextBox == null || PreviewItems == null)
        {
            return;
        }

        _currentPlan = BulkDeviceRenamePlanner.BuildPlan(PatternTextBox.Text, _selectedDevices, _existingDevices);
        PreviewItems.Clear();
        foreach (var item in _currentPlan.Items)
        {
            PreviewItems.Add(item);
        }

        SummaryTextBlock.Text = $"{_currentPlan.ApplyCount:N0} ready / {_currentPlan.SkipCount:N0} skipped";
        // With "0 ready / 3 skipped" the button is disabled, so Apply cannot return an empty list.
        ApplyButton.IsEnabled = _currentPlan.ApplyCount > 0;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
