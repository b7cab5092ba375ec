/*
 * The user's three possible answers to a database repair prompt: exit, repair, or restore a
 * backup.
 */
using AlveTia.App.Services;
using System.Windows;
using System.Windows.Interop;

namespace AlveTia.App.Views;

public enum DatabaseRepairChoice
{
    Exit,
    Repair,
    RestoreBackup
}
