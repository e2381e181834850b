using System.Windows;
using System.Windows.Controls;
using Geode.WPF.ViewModel.GeodeTroubleshooter;

namespace Geode.WPF.Views {
    /// <summary>
    /// This class serves as the data template selector used to determine which
    /// status SVG image to display based on a step's current status.
    /// </summary>
    public class GeodeTroubleshooterStepStatusSelector : DataTemplateSelector {

        // Provides the template that is used when a step has not been started. Defined in xaml file.
        public DataTemplate NotStartedTemplate { get; set; }

        // Provides the template that is used when a step is in progress. Defined in xaml file.
        public DataTemplate InProgressTemplate { get; set; }

        // Provides the template that is used when a step was successfull. Defined in xaml file.
        public DataTemplate SuccessTemplate { get; set; }

        // Provides the template that is used when a step was not successfull. Defined in xaml file.
        public DataTemplate FailureTemplate { get; set; }

        /// <summary>
        /// Selects one of the following data templates based on the item instance:
        /// - InProgressTemplate
        /// - SuccessTemplate
        /// - FailureTemplate
        /// - NotStartedTemplate
        /// </summary>
        /// <param name="item">instance of the data to represent (here, a step status)</param>
        /// <param name="container">UI element that data will be placed into</param>
        /// <returns>template that will be used</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {

            // The type test must come before the cast below, because WPF may pass null or another
            // object while the content is still binding. An unchecked unboxing cast would throw
            // InvalidCastException or NullReferenceException.
            if (item is GeodeTroubleshooterStepStatus) {
                switch ((GeodeTroubleshooterStepStatus)item) {
                    case GeodeTroubleshooterStepStatus.InProgress:
                        // Returns whatever the xaml assigned, which may be null if that property
                        // was never set.
                        return InProgressTemplate;
                    case GeodeTroubleshooterStepStatus.Success:
                        return SuccessTemplate;
                    case GeodeTroubleshooterStepStatus.Failure:
                        return FailureTemplate;
                }
            }

            // Any item that is not one of the three listed statuses falls through to here,
            // including null, a value of another type, NotStarted itself, or an enum value with no
            // case above. So the not-started icon is the default.
            return NotStartedTemplate;
        }
    }
}
