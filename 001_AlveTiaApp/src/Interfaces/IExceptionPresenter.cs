/*
 * Contract for showing an exception to the user under a given title.
 */
namespace AlveTia.App.Interfaces;

public interface IExceptionPresenter
{
    void ShowError(string title, Exception exception);
}
