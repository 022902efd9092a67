/*
 * Holds any object in the Data dependency property of a Freezable, so bindings can refer to it
 * from resources; CreateInstanceCore supplies the new instances Freezable needs when cloning.
 */
using System.Windows;

namespace RevitPlugin.Components
{
    public class BindingProxy : Freezable
    {
        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
    }
}
