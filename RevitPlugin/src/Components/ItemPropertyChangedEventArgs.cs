namespace RevitPlugin.Components
{
    /// <summary>
    /// Provides event data for the ItemPropertyChanged event
    /// of an ObservableItemCollection.
    /// </summary>
    public class ItemPropertyChangedEventArgs
    {
        private object _item;
        private string _propertyName;

        /// <summary>
        /// Returns the item for which the property was changed.
        /// </summary>
        public object Item
        {
            get { return _item; }
        }

        /// <summary>
        /// Returns the Name of the property.
        /// </summary>
        public string PropertyName
        {
            get { return _propertyName; }
        }

        /// <summary>
        /// Initalizes a new instance of ItemPropertyChangedEventArgs.
        /// </summary>
        /// <param name="item">The item which the Property was updated on.</param>
        /// <param name="propertyName">The name of the property.</param>
        public ItemPropertyChangedEventArgs(object item, string propertyName)
        {
            _item = item;
            _propertyName = propertyName;
        }
    }
}
