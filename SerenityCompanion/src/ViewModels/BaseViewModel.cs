/*
 * Base of the tray's view models: OnClosing runs when the app shuts down.
 */
namespace SerenityCompanion.ViewModels
{
    public abstract class BaseViewModel
    {
        public abstract void OnClosing();
    }
}
