namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// The IPage interface must be implemented for any page.
    /// The Options property must be set by the container using it.
    /// </summary>
    internal interface IPage
    {
        /// <summary>
        /// A reference to the export options in use by the AdvancedPublishingPage container.
        /// </summary>
        PublishingOptions Options
        { set; }

        /// <summary>
        /// A property giving the title of the individual pages, used when loaded into the container with a flow-list.
        /// </summary>
        string Title
        { get; }

        /// <summary>
        /// A property indicating whether a user should be able to continue. E.g. form validation.
        /// </summary>
        bool NextEnabled
        { get; }

        /// <summary>
        /// A property indicating whether the page can be skipped, based on the current the options.
        /// </summary>
        bool SkipPage
        { get; }

        /// <summary>
        /// A method for committing the chosen options when the user has finished the page.
        /// </summary>
        void Commit();

        /// <summary>
        /// A method for doing anything which needs to happen when the page is activated. In practice, when is Next is pressed to get to the method.
        /// </summary>
        void Activate();

        /// <summary>
        /// Raised by Commit once the page has written its options; the container then moves on.
        /// </summary>
        event VoidEventHandler CommitComplete;

        /// <summary>
        /// Raised when NextEnabled may have changed, e.g. after the page loaded its data.
        /// </summary>
        event System.EventHandler ReadyChanged;
    }
}
