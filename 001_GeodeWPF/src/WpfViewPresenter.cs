/*
 * Exposes a screen host and a dialog host, both WpfViewHost, plus a plain ContentControl for
 * notifications, as bindable properties. Each show or hide call is forwarded to the matching host
 * and then raises PropertyChanged for Content or DialogContent. The hosts' ViewChanged events
 * raise the same notifications again when an animation changes the view, so bindings read View
 * anew.
 */
using Geode.WPF;
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using Mvvm.Core;
using System.Windows.Controls;
using System;

namespace Geode.WPF
{
    public class WpfViewPresenter : ObservableObject, IViewPresenter
    {
        public WpfViewPresenter()
        {
            ScreenHost = new WpfViewHost();
            ScreenHost.ViewChanged += this.OnScreenHostViewChanged;
            DialogHost = new WpfViewHost();
            DialogHost.ViewChanged += this.OnDialogHostViewChanged;
            NotificationHost = new ContentControl();
        }

        public WpfViewHost ScreenHost { get; }

        public ContentControl NotificationHost { get; }

        public WpfViewHost DialogHost { get; }

        public object Content => ScreenHost.View;

        public object DialogContent => DialogHost.View;

        public object NotificationContent
        {
            get => NotificationHost.Content;
            set
            {
                NotificationHost.Content = value;
                RaisePropertyChanged("NotificationContent");
            }
        }

        /// <summary>
        /// A new single-entry list is built on each read, naming the assembly that contains this
        /// type.
        /// </summary>
        public IList<string> ViewAssemblies => new List<string>() { GetType().Assembly.FullName };

        public void ShowView(object nativeView, ScreenRequest request)
        {
            ScreenHost.Show(nativeView, request);
            // This fires right after Show, while an entrance may still be running. The host's
            // ViewChanged covers the later change.
            RaisePropertyChanged("Content");
        }

        public void ShowDialog(object nativeView, ScreenRequest request)
        {
            DialogHost.Show(nativeView, request);
            RaisePropertyChanged("DialogContent");
        }

        public void HideView(ScreenRequest request)
        {
            ScreenHost.Hide(request);
            // Notifies right away, even though the leaving view may still be animating. The host
            // raises ViewChanged once the exit completes.
            RaisePropertyChanged("Content");
        }

        public void HideDialog(ScreenRequest request)
        {
            DialogHost.Hide(request);
            RaisePropertyChanged("DialogContent");
        }

        private void OnDialogHostViewChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("DialogContent");
        }

        private void OnScreenHostViewChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("Content");
        }
    }
}
