using GalaSoft.MvvmLight;
using GARRINIX.Devices.Configurations;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// A configuration page's free-text parameter, for its editor.
    /// </summary>
    public class StringParameterViewModel : ViewModelBase
    {
        public StringParameterViewModel(StringConfigurationParameter stringParameter)
        {
            StringParameter = stringParameter;
        }

        public StringConfigurationParameter StringParameter { get; }
    }
}
