/*
 * Exposes the WPF App through the System.IApplication interface by forwarding each member, UI
 * dispatching, elevation checks, restart and the assembly info strings, to the wrapped App
 * instance, which holds all the behaviour and state.
 */
namespace Geode.WPF {
    internal class AppWrapper : System.IApplication {
        /// <summary>
        /// Every member reads or calls through this instance, which is set once in the constructor.
        /// </summary>
        private readonly App _app;
        public AppWrapper(App app) { _app = app; }

        #region IApplication Members

        public void InvokeOnUI(System.Action action) {
            _app.InvokeOnUI(action);
        }

        public void BeginInvokeOnUI(System.Action action) {
            _app.BeginInvokeOnUI(action);
        }

        public bool IsAdmin { get { return _app.IsAdmin; } }

        /// <summary>
        /// Returns whatever the App reports and passes the arguments on unchanged.
        /// </summary>
        public bool RestartElevated(params string[] args) { return _app.RestartElevated(args); }

        public string Version { get { return _app.Version; } }

        public string Description { get { return _app.Description; } }

        public string Company { get { return _app.Company; } }

        public string Title { get { return _app.Title; } }

        public string Product { get { return _app.Product; } }

        public string Copyright { get { return _app.Copyright; } }
        #endregion
    }
}
