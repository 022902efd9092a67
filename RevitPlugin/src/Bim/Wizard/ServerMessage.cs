namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// A placeholder entry in a selection list, such as "&lt;select site&gt;". It is not a
    /// server item, so selecting it selects nothing.
    /// </summary>
    public class ServerMessage
    {
        public string Message;

        /// <summary>
        /// The text, where a combo shows its items' Name (a site's or a building's).
        /// </summary>
        public string Name { get { return Message; } }

        public ServerMessage(string message)
        {
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
