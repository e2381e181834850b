using log4net;
using Mvvm.Core;
using Ninject;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Builds the screens' view models from the main module's kernel, so they get the same
    /// services as the rest of the program.
    /// </summary>
    public class ViewModelLocator : ViewModelLocatorBase
    {
        public ViewModelLocator(StandardKernel kernel) : base(LogManager.GetLogger(typeof(ViewModelLocator)))
        {
            Kernel = kernel;
        }
    }
}
