namespace Braretro.Client.Controls
{
    using System.Windows;
    using Braretro.Launcher.UI.Controls;

    /// <summary>
    /// Abstract base class for custom dialogs that may need to customize the action button's
    /// default behaviour.
    /// </summary>
    public abstract class BaseWindow : Window
    {
        /// <summary>
        /// Set the text of the action button
        /// </summary>
        /// <param name="text">New button text</param>
        public abstract void SetActionButtonText(string text);

        /// <summary>
        /// Set the callback invoked when the action button is pressed
        /// </summary>
        /// <param name="handler">the new handler</param>
        public abstract void SetActionButtonHandler(RoutedEventHandler handler);

        /// <summary>
        /// remove a click handler from the action button
        /// </summary>
        /// <param name="handler">the handler to remove</param>
        public abstract void RemoveActionButtonHandler(RoutedEventHandler handler);

        /// <summary>
        /// Resets the action button to the default handler
        /// </summary>
        public abstract void SetActionButtonDefault();

        /// <summary>
        /// Set the action button enabled or disabled
        /// </summary>
        /// <param name="enabled">true if the button should be enabled</param>
        public abstract void SetActionButtonEnabled(bool enabled);
    }
}
