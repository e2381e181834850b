/*
 * A Grid that shows two layers, each bound through its DataContext: the current lightbox's view
 * and the current overlay view. The constructor registers an implicit template that shows a
 * WinViewWrapper's Element, so wrapped views can appear as content. On initialization, a missing
 * view factory or locator is taken from an OverlayHostViewModel DataContext, and then both content
 * layers are added.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Mvvm.Core;
using ELBELIA.Alta.Views;
using ELBELIA.Alta.Views.Converters;
using Mvvm.Overlay.Lightboxes;
using Mvvm.Overlay.ViewModels;

namespace Mvvm.Overlay.Views
{
    public class OverlayHost : Grid
    {
        public static readonly DependencyProperty ViewModelLocatorProperty =
            DependencyProperty.Register(
                "ViewModelLocator",
                typeof(IViewModelLocator),
                typeof(OverlayHost),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ViewFactoryProperty =
            DependencyProperty.Register(
                "ViewFactory",
                typeof(IViewFactory),
                typeof(OverlayHost),
                new PropertyMetadata(null));

        private ContentControl _lightboxContent;

        private ContentControl _overlayContent;

        public OverlayHost()
        {
            // Setting DataType makes the template implicit, and DataTemplateKey is the resource
            // key WPF uses to apply it to every WinViewWrapper shown below this grid.
            var dataTemplate = new DataTemplate(typeof(WinViewWrapper))
                {
                    DataType = typeof(WinViewWrapper),
                    VisualTree = new FrameworkElementFactory(typeof(ContentControl))
                };

            dataTemplate.VisualTree.SetBinding(ContentControl.ContentProperty, new Binding(ApplicationExtensions.GetPropertyName<WinViewWrapper>(v => v.Element)));

            if (dataTemplate.DataTemplateKey != null)
            {
                Resources.Add(dataTemplate.DataTemplateKey, dataTemplate);
            }
        }

        public IViewModelLocator ViewModelLocator
        {
            get
            {
                return (IViewModelLocator)GetValue(ViewModelLocatorProperty);
            }

            set
            {
                SetValue(ViewModelLocatorProperty, value);
            }
        }

        public IViewFactory ViewFactory
        {
            get
            {
                return (IViewFactory)GetValue(ViewFactoryProperty);
            }

            set
            {
                SetValue(ViewFactoryProperty, value);
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            var vm = DataContext as OverlayHostViewModel;
            if (vm != null)
            {
                // If either value is missing, both are overwritten with the view model's values,
                // which replaces one that had already been set.
                if (ViewFactory == null || ViewModelLocator == null)
                {
                    ViewFactory = vm.ViewFactory;
                    ViewModelLocator = vm.Locator;
                }
            }

            // The lightbox layer is added first, so the overlay layer comes later among the Grid's
            // children and is drawn above it.
            AddLightboxOverlayHost();
            AddOverlayHost();
        }

        private void AddOverlayHost()
        {
            // The overlay layer's Visibility comes from the same Overlay value through
            // NullToVisibilityConverter.
            var viewBinding = new Binding(ApplicationExtensions.GetPropertyName<OverlayHostViewModel>(vm => vm.Overlay))
            {
                Converter = new NullToVisibilityConverter()
            };

            this._overlayContent = new ContentControl();
            // These bindings have no explicit source, so they resolve against whatever DataContext
            // the grid has, including one set after initialization.
            this._overlayContent.SetBinding(ContentControl.ContentProperty, ApplicationExtensions.GetPropertyName<OverlayHostViewModel>(vm => vm.Overlay));
            this._overlayContent.SetBinding(ContentControl.VisibilityProperty, viewBinding);
            this.Children.Add(this._overlayContent);
        }

        private void AddLightboxOverlayHost()
        {
            this._lightboxContent = new ContentControl();
            // The path "CurrentLightbox.View" is built from LightboxHostViewModel member names and
            // resolved by name at run time, so any DataContext that exposes those members works.
            // This layer has no Visibility binding.
            this._lightboxContent.SetBinding(
                ContentControl.ContentProperty,
                string.Format(
                    "{0}.{1}",
                    ApplicationExtensions.GetPropertyName<LightboxHostViewModel>(vm => vm.CurrentLightbox),
                    ApplicationExtensions.GetPropertyName<LightboxHostViewModel>(vm => vm.CurrentLightbox.View)));
            this.Children.Add(this._lightboxContent);
        }
    }
}
