namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Defines an event with no event data.
    /// </summary>
    public delegate void VoidEventHandler();
}
