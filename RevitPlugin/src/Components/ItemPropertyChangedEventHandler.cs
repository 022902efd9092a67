namespace RevitPlugin.Components
{
    /// <summary>
    /// Represents the method that will handle the ItemPropertyChanged event.
    /// </summary>
    public delegate void ItemPropertyChangedEventHandler(object sender, ItemPropertyChangedEventArgs args);
}
