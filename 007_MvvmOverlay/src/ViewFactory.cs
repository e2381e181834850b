/*
 * Creates views by reflection for the overlay and lightbox layers and leaves showing and hiding
 * screens to subclasses. Each creation path calls Activator.CreateInstance, so a view type needs a
 * public parameterless constructor. GetView accepts types that implement IWinView directly, and
 * wraps any other WPF FrameworkElement. GetLightbox builds on GetView and pairs the view with a
 * view model.
 */
using System;
using System.Diagnostics;
using GalaSoft.MvvmLight;
using ELBELIA.Alta.Views;
using Mvvm.Core;
using Mvvm.Overlay.Lightboxes;

namespace Mvvm.Overlay
{
    public abstract class ViewFactory : ILightboxFactory,IWinViewFactory
    {


        /// <summary>
        /// Both explicit IViewFactory members route to the public GetView, so every path shares one
        /// creation rule.
        /// </summary>
        IView IViewFactory.GetView<TOut>()
        {
            return GetView(typeof (TOut));
        }

        IView IViewFactory.GetView(Type viewType)
        {
            return GetView(viewType);
        }

        /// <summary>
        /// Gets the view.
        /// </summary>
        /// <param name="viewType">Type of the view.</param>
        /// <returns>IWinView.</returns>
        public IWinView GetView(Type viewType)
        {
            // This throws if the type has no public parameterless constructor or is abstract.
            var instance = Activator.CreateInstance(viewType);
            var view = instance as IWinView;
            if (view != null)
                return view;
            var element = instance as System.Windows.FrameworkElement;
            if (element != null)
                return new WinViewWrapper(element);
            // Types that are neither IWinView nor FrameworkElement are only traced and give null.
            Trace.WriteLine(string.Format("Failed to create IView from {0}", viewType));
            return null;
        }

 
        public abstract IView ShowView(ScreenRequest request, ViewModelBase viewModel); 
        public abstract void HideView(ScreenRequest screenRequest);

        public IWindowView GetWindowView<T>()
            where T : IWindowView
        {
            return (IWindowView)Activator.CreateInstance(typeof (T));
        }

        /// <summary>
        /// Gets the lightbox.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Lightbox.</returns>
        public Lightbox GetLightbox(LightboxMessage message)
        {
            var view = GetView(message.ViewType);
            ILightboxViewModel lightboxViewModel;
            // A view model on the message wins and replaces the view's DataContext; otherwise the
            // view's existing DataContext is cast, which throws if it holds some other type.
            if (message.LightboxViewModel != null)
            {
                lightboxViewModel = message.LightboxViewModel;
                view.DataContext = message.LightboxViewModel;
            }
            else
            {
                lightboxViewModel = (ILightboxViewModel) view.DataContext;
            }
            return new Lightbox(view, lightboxViewModel, message);
        }
        public IWinView GetView<T>()
            where T : IWinView
        {
            return (IWinView)Activator.CreateInstance(typeof(T));
        }
    }
}
