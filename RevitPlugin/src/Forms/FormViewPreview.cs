/*
 * Shows a live Revit preview of one view in a window titled with the view's name; on closing it
 * clears image1 and disposes the preview control, ignoring any exception from Dispose so the
 * window still closes.
 */
using System.Windows;
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace RevitPlugin.Forms
{
    public partial class FormViewPreview : Window
    {
        Autodesk.Revit.UI.PreviewControl previewControl;

        public FormViewPreview(Document doc, View view)
        {
            InitializeComponent();
            previewControl = new Autodesk.Revit.UI.PreviewControl(doc, view.Id);
            grid1.Children.Add(previewControl);
            Title = view.Name;

            Closing += FormViewPreview_Closing;
        }

        private void FormViewPreview_Closing(object sender, CancelEventArgs e)
        {
            image1.Source = null;
            try
            {
                previewControl.Dispose();
            }
            catch
            {
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
