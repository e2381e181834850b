namespace Mvvm.Core
{
    /// <summary>
    /// The lifetime a view model is cached for. Instances are compared by reference.
    /// </summary>
    public sealed class ViewContext
    {
        /// <summary>
        /// Matches an instance cached in any context; a new one is stored in the context that the
        /// locator's create callback returns.
        /// </summary>
        public static readonly ViewContext Any = new ViewContext("Any");

        /// <summary>
        /// Lives as long as the application; cleaning it cleans every context.
        /// </summary>
        public static readonly ViewContext Application = new ViewContext("Application");

        /// <summary>
        /// Cleaned once no screen of this context is shown any more, i.e. back on the main screen.
        /// </summary>
        public static readonly ViewContext CleanOnMain = new ViewContext("CleanOnMain");

        private readonly string _name;

        public ViewContext(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
