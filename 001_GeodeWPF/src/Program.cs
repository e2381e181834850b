using System;
using System.Diagnostics;

namespace Geode.WPF
{
    public static class Program
    {
        /// <summary>
        /// App.Start reads the command line itself and shows the first window before Run starts
        /// the dispatcher loop.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var timer = Stopwatch.StartNew();
            var app = new App();
            app.InitializeComponent();
            app.Start();
            app.BeforeRun(timer);
            app.Run();
        }
    }
}
