/*
 * A dialog that offers the given parameter names in a combo box and leaves the chosen index in
 * Selected, or -1 when the user cancels or closes it any other way.
 */
using System.Collections.Generic;
using System.Windows;

namespace RevitPlugin.Forms
{
    /// <summary>
    /// Interaction logic for FormNewColumn.xaml
    /// </summary>
    public partial class FormNewColumn : Window
    {
        public FormNewColumn(List<string> parameters)
        {
            Parameters = parameters;
            // DataContext and Parameters are set before InitializeComponent, so the bindings find
            // the list as soon as they are created.
            DataContext = this;
            Selected = -1;
            InitializeComponent();

            ComboBox.SelectedIndex = 0;
        }

        public List<string> Parameters { get; set; }
        public int Selected { get; set; }

        public bool OkEnabled
        {
            get { return Selected >= 0; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Selected takes the combo's index only here, so closing from the title bar leaves it
            // at -1.
            Selected = ComboBox.SelectedIndex;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Selected = -1;
            Close();
        }

    }
}
