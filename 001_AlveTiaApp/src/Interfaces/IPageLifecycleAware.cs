/*
 * Callbacks a page model receives when navigation enters and leaves it.
 */
namespace AlveTia.App.Interfaces;

public interface IPageLifecycleAware
{
    void OnNavigatedTo();

    void OnNavigatedFrom();
}
