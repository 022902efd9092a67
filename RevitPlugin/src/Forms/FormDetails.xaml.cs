/*
 * A window that shows an error message together with the log text from TxtDump.GetLog(). It can
 * copy both to the clipboard, or open the default mail handler with a mailto link that carries
 * them. The message lives in a dependency property, and its CLR setter copies each value into
 * ViewModel.Text for the bound view.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Web;

namespace RevitPlugin.Forms
{
    /// <summary>
    /// Interaction logic for FormDetails.xaml
    /// </summary>
    public partial class FormDetails : Window
    {
        /// <summary>
        /// Registered with an empty string as its default, so Text reads "" rather than null until
        /// something sets it.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(FormDetails), new UIPropertyMetadata(""));

        public FormDetails()
        {
            InitializeComponent();
            // The Text setter writes to Context, so Context must exist before Text is assigned.
            Context = new ViewModel();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard gets the message and the log under "Message:" and "Log:" headers,
            // separated by CRLF line breaks.
            Clipboard.SetText("Message:\r\n" + Text + "\r\nLog:\r\n" + TxtDump.GetLog());
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            // Only assignments made through this wrapper reach Context.Text. A binding, or a
            // direct SetValue on TextProperty, skips it, and the view model keeps its old value.
            set { SetValue(TextProperty, value); Context.Text = value; }
        }

        public bool MailToVisible
        {
            // A setter with no getter. False gives Hidden, which keeps the button's layout space,
            // rather than Collapsed.
            set { Context.MailToVisibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }

            set { DataContext = value; }
        }

        private void MailTo_Click(object sender, RoutedEventArgs e)
        {
            // UrlEncode escapes &, # and ? too; the + it gives a space would stay a plus in a mailto
            // body, so spaces go as %20.
            string body = HttpUtility.UrlEncode("\r\n\r\n" +
                                     "----------------------------\r\n" +
                                     "Message:\r\n" +
                                     Text + "\r\n\r\n" +
                                     "Log:\r\n" + 
                                     TxtDump.GetLog()).Replace("+", "%20");   
            
            // Starting a mailto URI hands it to the shell, which opens whatever mail client the
            // system has registered.
            System.Diagnostics.Process.Start("mailto:support@plugin-support.example?subject=RevitPlugin%20error%20report&body="+body);
        }

        public class ViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            private string _Text;
            public string Text
            {
                get
                {
                    return _Text;
                }
                set
                {
                    // An equal value returns early, so bindings are not told about changes that
                    // did not happen.
                    if (_Text == value)
                        return;
                    _Text = value;
                    OnPropertyChanged("Text");
                }
            }

            /// <summary>
            /// Visibility.Visible is the enum's zero value, so the mail button shows until
            /// MailToVisible is set to false.
            /// </summary>
            private Visibility _MailToVisibility;
            public Visibility MailToVisibility
            {
                get
                {
                    return _MailToVisibility;
                }
                set
                {
                    if (_MailToVisibility == value)
                        return;
                    _MailToVisibility = value;
                    OnPropertyChanged("MailToVisibility");
                }
            }
        }
    }
}
