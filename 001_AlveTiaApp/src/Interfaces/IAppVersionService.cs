/*
 * Contract for getting the running application's version as a display label.
 */
namespace AlveTia.App.Interfaces;

public interface IAppVersionService
{
    string GetCurrentVersionLabel();
}
