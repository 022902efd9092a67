using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for NavigationButtons.xaml
    /// </summary>
    public partial class NavigationButtons : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Registered with a default of false, but the NextEnabled and PreviousEnabled properties
        /// below keep their values in plain fields, and those fields are what the XAML bindings
        /// read.
        /// </summary>
        public static readonly DependencyProperty NextEnabledProperty = DependencyProperty.Register("NextEnabled", typeof(bool), typeof(NavigationButtons), new PropertyMetadata(false));
        public static readonly DependencyProperty PreviousEnabledProperty = DependencyProperty.Register("PreviousEnabled", typeof(bool), typeof(NavigationButtons), new PropertyMetadata(false));

        /// <summary>
        /// Both events pass the clicked Button as sender, not this control.
        /// </summary>
        public event RoutedEventHandler PreviousClicked;
        public event RoutedEventHandler NextClicked;

        private void PreviousClick(object sender, RoutedEventArgs e)
        {
            PreviousClicked?.Invoke(sender, e);
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            NextClicked?.Invoke(sender, e);
        }

        private bool _nextEnabled;
        public bool NextEnabled
        {
            get { return _nextEnabled; }
            set
            {
                // Equal values return early, so PropertyChanged fires only on a real change.
                if (_nextEnabled == value)
                    return;
                _nextEnabled = value;
                OnPropertyChanged("NextEnabled");
            }
        }

        private bool _previousEnabled;
        public bool PreviousEnabled
        {
            get { return _previousEnabled; }
            set
            {
                if (_previousEnabled == value)
                    return;
                _previousEnabled = value;
                OnPropertyChanged("PreviousEnabled");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }


        public NavigationButtons()
        {
            InitializeComponent();
            // The XAML binds IsEnabled to this control's own properties, so the control must be
            // its own DataContext.
            DataContext = this;
        }
    }
}
