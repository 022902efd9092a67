using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace RevitPlugin
{
    /// <summary>
    /// Shows the add-in's windows as modal dialogs centred on their owner, which is Revit's main
    /// window unless another owner is given.
    /// </summary>
    public class ModalWindowHelper
    {
        public static readonly ModalWindowHelper Instance = new ModalWindowHelper();

        /// <summary>
        /// Blocks until the window closes and returns its DialogResult. A title, when given,
        /// replaces the window's own.
        /// </summary>
        public bool? ShowDialogCentered(Window window, Window owner = null, string title = null)
        {
            if (title != null)
                window.Title = title;

            if (owner != null)
                window.Owner = owner;
            else
                new WindowInteropHelper(window).Owner = Process.GetCurrentProcess().MainWindowHandle;

            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return window.ShowDialog();
        }
    }
}
