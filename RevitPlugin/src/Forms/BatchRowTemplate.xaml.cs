using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.Forms
{
    /// <summary>
    /// Interaction logic for BatchRowTemplate.xaml
    /// </summary>
    public partial class BatchRowTemplate : Page
    {
        /// <summary>
        /// This only loads the XAML, whose resources hold the RowTemplate data template.
        /// </summary>
        public BatchRowTemplate()
        {
            InitializeComponent();
        }
    }
}
