// Stand-in for Microsoft.Toolkit.Wpf.UI.Controls.WebView and its WinRT interop types (the EdgeHTML
// web view): only the members the add-in's comment pane calls. There is no web engine here, so a
// navigation always completes unsuccessfully and scripts cannot run.
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebView : FrameworkElement
    {
        public WebView(WebViewControlProcess process)
        {
            Process = process;
        }

        public WebViewControlProcess Process { get; private set; }

        public bool IsIndexedDBEnabled { get; set; }

        public bool IsJavaScriptEnabled { get; set; }

        public bool IsScriptNotifyAllowed { get; set; }

        public event EventHandler<WebViewControlScriptNotifyEventArgs> ScriptNotify;

        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;

        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;

        public void AddInitializeScript(string script)
        {
        }

        public Task<string> InvokeScriptAsync(string scriptName, params string[] arguments)
        {
            // Throws as soon as it is called, while the real control returns a task that runs the
            // named script in the page.
            throw new InvalidOperationException("No web engine: the script " + scriptName + " cannot run.");
        }

        public void Navigate(Uri source)
        {
            // Both events are raised at once inside Navigate and the navigation always fails with
            // CannotConnect, while the real control loads the page and raises them later.
            NavigationStarting?.Invoke(this, new WebViewControlNavigationStartingEventArgs());
            NavigationCompleted?.Invoke(this, new WebViewControlNavigationCompletedEventArgs(false, WebErrorStatus.CannotConnect));
        }

        public void Close()
        {
        }
    }
}

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    /// <summary>
    /// The process that hosts web views; here it is the current process.
    /// </summary>
    public class WebViewControlProcess
    {
        public uint ProcessId
        {
            get { return (uint)System.Diagnostics.Process.GetCurrentProcess().Id; }
        }

        public void Terminate()
        {
        }
    }

    public enum WebErrorStatus
    {
        Unknown = 0,
        CannotConnect = 14,
    }

    public class WebViewControlScriptNotifyEventArgs : EventArgs
    {
        public string Value { get; set; }
    }

    public class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
    }

    public class WebViewControlNavigationStartingEventArgs : EventArgs
    {
    }

    public class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        public WebViewControlNavigationCompletedEventArgs(bool isSuccess, WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; private set; }

        public WebErrorStatus WebErrorStatus { get; private set; }
    }
}
