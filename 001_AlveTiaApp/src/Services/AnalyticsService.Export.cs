/*
 * Image formats offered for export: PNG or JPEG.
 */
using AlveTia.App.ViewModels;
using AlveTia.Core.Enums;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.Services;

public enum ImageFormat
{
    Png,
    Jpeg
}
