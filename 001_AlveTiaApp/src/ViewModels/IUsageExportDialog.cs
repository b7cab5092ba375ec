/*
 * Dialog contract for usage exports. The caller asks for a save path, giving a suggested file
 * name, a file-type filter and a default extension. It can then show a saved file in its
 * containing folder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using AlveTia.App.Enums;
using AlveTia.App.Interfaces;
using AlveTia.App.Services;
using AlveTia.Core.Enums;
using AlveTia.Core.Models;
using SkiaSharp;

namespace AlveTia.App.ViewModels;

public interface IUsageExportDialog
{
    string PromptForSavePath(string suggestedFileName, string filter, string defaultExtension);
    void RevealInFolder(string path);
}
