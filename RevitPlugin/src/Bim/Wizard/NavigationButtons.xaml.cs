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
        /// Registered with a default of false. The NextEnabled and PreviousEnabled properties
        /// below keep their values in plain fields, which the XAML bindings read; a value set on
        /// these properties, as a host's binding does, is copied into them.
        /// </summary>
        public static readonly DependencyProperty NextEnabledProperty = DependencyProperty.Register("NextEnabled", typeof(bool), typeof(NavigationButtons), new PropertyMetadata(false, (d, e) => ((NavigationButtons)d).NextEnabled = (bool)e.NewValue));
        public static readonly DependencyProperty PreviousEnabledProperty = DependencyProperty.Register("PreviousEnabled", typeof(bool), typeof(NavigationButtons), new PropertyMetadata(false, (d, e) => ((NavigationButtons)d).PreviousEnabled = (bool)e.NewValue));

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
            // The XAML binds IsEnabled to this control's own properties, so the control is its
            // content's DataContext; its own DataContext stays the host's, for the host's bindings.
            ((FrameworkElement)Content).DataContext = this;
        }
    }
}
