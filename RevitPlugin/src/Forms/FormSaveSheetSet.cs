/*
 * Lets the user save a given group of sheets as a Revit view sheet set, either under a new name or
 * over an existing set. SetDocument must run before the form is used, and it fills the choice list
 * with a "<new set>" entry at index 0 followed by the document's existing set names. The caller
 * must also fill SheetIDs before OK is pressed. On OK any set with the chosen name is deleted and
 * the print manager saves the sheets under that name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace RevitPlugin.Forms
{
    public partial class FormSaveSheetSet : Window
    {
        /// <summary>
        /// Element IDs of the sheets to save; each must resolve to a View in the document, since
        /// ButtonOK_Click casts the element directly.
        /// </summary>
        public int[] SheetIDs;

        public FormSaveSheetSet.ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public FormSaveSheetSet()
        {
            // Set before InitializeComponent so bindings find the view model when the XAML loads.
            this.DataContext = new ViewModel();

            InitializeComponent();
        }

        Document document;
        public void SetDocument(Document doc)
        {
            document = doc;

            // Index 0 is reserved for the new-set entry, so an index k above 0 names
            // CurrentSheetSets[k], the (k-1)th existing set.
            Context.CurrentSheetSets = new List<string>() { "<new set>" }.Concat(
                                         from x in DocumentHelper.GetSheetSets(doc)
                                           select x.Name).ToList();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            ViewSet set = new ViewSet();
            foreach (int id in SheetIDs)
            {
                set.Insert((View)document.GetElement(new ElementId(id)));
            }

            // A negative index means nothing is chosen, and the form only closes. Example: with
            // ["<new set>", "A", "B"] and SelectedSet 2 the name is "B"; with 0 it is NewSetText,
            // which may itself match an existing set.
            if (Context.SelectedSet >= 0)
            {
                var setname = Context.SelectedSet == 0 ? Context.NewSetText : Context.CurrentSheetSets[Context.SelectedSet];
                foreach (var existingSet in from x in new FilteredElementCollector(document).WhereElementIsNotElementType().WherePasses(new ElementClassFilter(typeof(ViewSheetSet))) 
                                            where x is ViewSheetSet select (ViewSheetSet)x)
                {
                    // Removing the same-named set first lets SaveAs take that name; only the first
                    // match is deleted.
                    if (existingSet.Name == setname)
                    {
                        document.Delete(existingSet.Id);
                        break;
                    }
                }

                var print = document.PrintManager;
                // The sheets are placed in the current view sheet set, which is then saved under
                // the chosen name.
                print.PrintRange = PrintRange.Select;
                var viewSheetSetting = print.ViewSheetSetting;
                viewSheetSetting.CurrentViewSheetSet.Views = set;

                viewSheetSetting.SaveAs(setname);
            }
            Close();
        }

        public class ViewModel : INotifyPropertyChanged
        {
            public void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private List<string> _CurrentSheetSets;

            public List<string> CurrentSheetSets
            {
                get { return _CurrentSheetSets; }
                set
                {
                    
                        _CurrentSheetSets = value;
                        OnPropertyChanged("CurrentSheetSets");
                    
                }
            }

            private int _SelectedSet;

            /// <summary>
            /// Also raises IsNewSet and IsOKEnabled, which derive from it. It starts at 0, so a
            /// fresh form is in new-set mode with IsOKEnabled false until a name is typed.
            /// </summary>
            public int SelectedSet
            {
                get { return _SelectedSet; }
                set
                {
                    if (_SelectedSet != value)
                    {
                        _SelectedSet = value;
                        OnPropertyChanged("SelectedSet");
                        OnPropertyChanged("IsNewSet");
                        OnPropertyChanged("IsOKEnabled");
                    }
                }
            }

            public bool IsNewSet
            {
                get { return SelectedSet == 0; }
            }

            private string _NewSetText = "";

            public string NewSetText
            {
                get { return _NewSetText; }
                // Raises only IsOKEnabled, not NewSetText itself.
                set
                {
                    if (value != _NewSetText)
                    {
                        _NewSetText = value;
                        OnPropertyChanged("IsOKEnabled");
                    }
                }
            }

            public bool IsOKEnabled
            {
                get
                {
                    // True for any index other than 0, including -1, or for index 0 with a
                    // non-empty name.
                    return !IsNewSet || NewSetText != "";
                }
            }
        }
    }

}
