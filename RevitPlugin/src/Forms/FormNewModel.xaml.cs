/*
 * An edit dialog for a model's name and its Surroundings flag. It binds to itself, and whether the
 * model has sheets decides the tooltip that explains why the flag cannot be toggled.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.ServiceModel.Channels.Binding;

namespace RevitPlugin.Forms
{
    /// <summary>
    /// Interaction logic for FormNewModel.xaml
    /// </summary>
    public partial class FormNewModel : Window
    {
        private string auth;
        private int? buildingID;
        private int? buildingModelID;
        private Binding currentBinding;
        private EndpointAddress bimEndpoint;

        public int NewModelID = 0;

       
        public FormNewModel(Window owner, string name, bool surroundings, bool hassheets)
        {
            // Set before InitializeComponent, so SheetToolTip already has its final value when the
            // bindings first read it.
            HasNoSheets = !hassheets;

            // The window is its own DataContext, and its plain auto-properties raise no change
            // notices, so the values set before InitializeComponent are the ones the bindings
            // first show.
            DataContext = this;
            Owner = owner;
            ModelName = name;
            Surroundings = surroundings;
            InitializeComponent();
            Title = "Edit";
        }

        public string ModelName
        {
            get;
            set;
        }

        public bool Surroundings { get; set; }

        public bool HasNoSheets { get; set; }

        /// <summary>
        /// Returns null when the model has no sheets, so no tooltip appears. The text appears only
        /// when sheets exist.
        /// </summary>
        public string SheetToolTip => HasNoSheets ? null : "Flag can not be toggled when uploaded model includes sheets";

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // OK is the only path that sets DialogResult to true; Cancel closes without setting
            // it.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


    }
}
