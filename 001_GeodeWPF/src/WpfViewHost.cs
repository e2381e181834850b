/*
 * Stacks views as children of one Grid, treats the last child as the one on top, and slides or
 * fades views in and out. Show adds a view or moves it to the top, subscribes to its message's
 * Hidden event so the view can be removed later, then starts an entrance animation. Hide clears
 * the grid and, for animated messages, puts back only the former top view to animate it away
 * before removing it. Starting either animation stamps a time, and for up to 500 ms after that,
 * while a flag is still set, mouse and key presses are swallowed. ViewChanged fires when an exit
 * finishes, or when an entrance ends with a different view on top.
 */
using System;
using Geode.WPF;
using System.Windows;
using Mvvm.Core;
using System.Windows.Controls;
using System.Windows.Input;
using Mvvm.Core.ViewModel;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace Geode.WPF
{
    public class WpfViewHost : ContentControl
    {
        bool _animatingIn;
        bool _animatingOut;
        DateTime _lastAnimation;
        /// <summary>
        /// The value of View when the current entrance began. On completion it is compared with
        /// View to decide whether to raise ViewChanged, and Show uses it to avoid restarting an
        /// entrance for the same view.
        /// </summary>
        object _animatingInView;
        /// <summary>
        /// The request from the most recent Hide call. A Hidden handler registered for that same
        /// request skips its removal.
        /// </summary>
        ScreenRequest _lastHide;

        public WpfViewHost()
        {
            // A Grid draws later children over earlier ones, so the child order is the stacking
            // order of the views.
            Content = MainGrid = new Grid();
        }

        private bool AnimatingOut
        {
            get => _animatingOut;
            // Setting true restarts the 500 ms input-blocking window. Setting false leaves the
            // timestamp as it is.
            set
            {
                _animatingOut = value;

                if (value)
                {
                    _lastAnimation = DateTime.Now;
                }
            }
        }

        private bool AnimatingIn
        {
            get => _animatingIn;
            set
            {
                _animatingIn = value;

                if (value)
                {
                    _lastAnimation = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// The time limit caps input blocking even if a flag is never cleared. For example, an exit
        /// that started 600 ms ago with AnimatingOut still true reports false.
        /// </summary>
        public bool IsAnimating =>
            (DateTime.Now - _lastAnimation).TotalMilliseconds < 500 && (AnimatingOut || AnimatingIn);

        public Grid MainGrid { get; }

        public event EventHandler ViewChanged;

        public object View
        {
            get
            {
                // While an exit runs and another child sits alongside the leaving view, the child
                // just below the top is returned instead of the top one. Otherwise the result is
                // the top child, or null when the grid is empty.
                if (AnimatingOut && MainGrid.Children.Count >= 2)
                {
                    return MainGrid.Children[MainGrid.Children.Count - 2];
                }

                if (MainGrid.Children.Count != 0)
                {
                    return MainGrid.Children[MainGrid.Children.Count - 1];
                }

                return null;
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            if (IsAnimating)
            {
                e.Handled = true;
                return;
            }

            base.OnPreviewMouseDown(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (IsAnimating)
            {
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        public void Show(object nativeView, ScreenRequest request)
        {
            // Native views that are not UIElements are only logged.
            if (nativeView is UIElement view)
            {
                EventHandler onMessageHidden = null;
                // The handler unsubscribes itself on its first call. Each Show call adds its own
                // handler.
                onMessageHidden = (sender, args) =>
                {
                    request.Message.Hidden -= onMessageHidden;
                    // When Hide was last called with this request, the grid has already been
                    // cleared and this view may be animating out, so removing it here would cut
                    // that exit short.
                    if (_lastHide != request) // closing“flickering”
                    {
                        Application.Current.BeginInvokeOnUI(() =>
                        {
                            // The removal is queued, so Contains is checked again because the view
                            // may already be gone when it runs.
                            if (MainGrid.Children.Contains(view))
                            {
                                MainGrid.Children.Remove(view);
                            }
                        });
                    }
                };
                request.Message.Hidden += onMessageHidden;
                
                // A new view is added on top, and a view lower in the stack is moved to the top. A
                // view already on top has its entrance restarted unless that same view's entrance
                // is still running.
                if (!MainGrid.Children.Contains(view))
                {
                    MainGrid.Children.Add(view);
                }
                else if (MainGrid.Children.IndexOf(view) != MainGrid.Children.Count - 1) // not on top
                {
                    MainGrid.Children.Remove(view);
                    MainGrid.Children.Add(view);
                }
                else
                {
                    if (IsAnimating && _animatingInView == nativeView) return;
                }

                BeginShowAnimation(request, view);
            }
            else
            {
                App.Logger.Error($"Cannot show view of type {nativeView.GetType()}");
            }
        }

        // Methode um die Animationen für ein View zu starten
        private void BeginShowAnimation(ScreenRequest request, UIElement view)
        {
            if (request.Message.Animation == AnimationType.None)
            {
                return;
            }

            // The slides animate a TranslateTransform, so one replaces any other transform or a
            // missing one.
            if (!(view.RenderTransform is TranslateTransform))
            {
                view.RenderTransform = new TranslateTransform();
            }

            DependencyProperty property = TranslateTransform.XProperty;
            double? from = null;
            double? to = null;
            switch (request.Message?.Animation)
            {
                case AnimationType.None:
                    return;
                case AnimationType.SlideIn:
                    property = TranslateTransform.XProperty;
                    // With To left null, the animation ends at the property's base value, which is
                    // 0 on a fresh transform. For example, with an 800-wide grid, X runs from 800
                    // to 0.
                    from = MainGrid.ActualWidth;
                    break;
                case AnimationType.SlideUp:
                    property = TranslateTransform.YProperty;
                    from = MainGrid.ActualHeight;
                    break;
                case AnimationType.FadeIn:
                    property = OpacityProperty;
                    view.BeginAnimation(property, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.2)));
                    return;
                default:
                    // fliegen rein horizontal / vertikal
                    if (request.Type == ScreenRequestType.Dialog && request.Message?.IsBackPrevented == false)
                    {
                        property = OpacityProperty;
                        view.BeginAnimation(property, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.2)));
                        return;
                    }

                    // By default the view slides in from the right edge to 0. When navigation is
                    // prevented, it rises from the bottom edge instead.
                    from = MainGrid.ActualWidth;
                    to = 0;
                    
                    // Fliegen von unten statt von der Seite
                    if (request.Message.IsNavigationPrevented)
                    {
                        property = TranslateTransform.YProperty;
                        from = MainGrid.ActualHeight;
                    }

                    // On_reshow: das View umsortieren, wenn es schon vorhanden ist
                    if (request.IsReshow)
                    {
                        // A reshow enters from the opposite side: a width of 800 gives a start of
                        // -800.
                        from = from * -1;

                        // While an exit is running, the reshown view is put just below the leaving
                        // top view, so it is revealed as that view slides off, and no entrance
                        // animation runs.
                        if (AnimatingOut && MainGrid.Children.Count >= 2)
                        {
                            MainGrid.Children.Remove(view);
                            MainGrid.Children.Insert(MainGrid.Children.Count - 1, view);
                            return;
                        }
                    }

                    break;
            }

            var animation = new DoubleAnimation()
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromSeconds(.33),
                EasingFunction = new SineEase()
            };

            AnimatingIn = true;
            // View is read after the new view was placed on top. If the top view has changed by
            // the time the animation completes, ViewChanged is raised.
            _animatingInView = View;
            animation.Completed += (sender, args) =>
            {
                AnimatingIn = false;
                if (_animatingInView != View)
                {
                    RaiseViewChanged();
                }

                _animatingInView = null;
            };

            view.RenderTransform.BeginAnimation(property, animation);
        }

        public void Hide(ScreenRequest request)
        {
            // This is recorded before the empty check, so Hidden handlers for this request skip
            // their removal even when there is nothing to hide.
            _lastHide = request;

            if (!(MainGrid.Children.Count > 0))
            {
                return;
            }

            // Hiding a progress dialog removes only its own view. If no other child of the same
            // runtime type remains, Hide stops there. Otherwise it falls through, and the whole
            // grid is cleared and animated as below.
            if (request.Type == ScreenRequestType.Dialog && request.Message is ProgressMessage)
            {
                if (request.Message.View is UIElement messageView &&
                    MainGrid.Children.Contains(messageView))
                {
                    var isAnotherProgressDialogVisible = false;
                    MainGrid.Children.Remove(messageView);

                    foreach (var child in MainGrid.Children)
                    {
                        if (child.GetType() == messageView.GetType())
                        {
                            isAnotherProgressDialogVisible = true;
                        }
                    }

                    if (!isAnotherProgressDialogVisible)
                    {
                        return;
                    }
                }
            }

            var lastView = MainGrid.Children[MainGrid.Children.Count - 1];
            // Every child is removed. Only the former top view comes back, and only when the
            // message is animated and that view has a TranslateTransform, so with Animation None
            // the grid ends up empty.
            MainGrid.Children.Clear();

            if (request.Message?.Animation == AnimationType.None)
            {
                return;
            }

            if (lastView.RenderTransform is TranslateTransform)
            {
                MainGrid.Children.Add(lastView);
                // A fresh transform drops any offset left from its entrance, so the exit starts at
                // 0.
                lastView.RenderTransform = new TranslateTransform();

                var animation = default(DoubleAnimation);
                var property = default(DependencyProperty);
                var duration = TimeSpan.FromSeconds(.33);
                var useRenderTransform = true;

                // Only To is set, so each exit starts from the current value. SlideIn moves to the
                // width, SlideUp to the height, and fades go to opacity 0 in 0.05 s. Other cases
                // slide right, or down when navigation is prevented, with SineEase.
                switch (request.Message?.Animation)
                {
                    case AnimationType.SlideIn:
                        property = TranslateTransform.XProperty;
                        animation = new DoubleAnimation(MainGrid.ActualWidth, duration);
                        break;
                    case AnimationType.SlideUp:
                        property = TranslateTransform.YProperty;
                        animation = new DoubleAnimation(MainGrid.ActualHeight, duration);
                        break;
                    case AnimationType.FadeIn:
                        animation = new DoubleAnimation(0, TimeSpan.FromSeconds(.05));
                        property = OpacityProperty;
                        useRenderTransform = false;
                        break;
                    default:
                        if (request.Type == ScreenRequestType.Dialog && request.Message?.IsBackPrevented == false)
                        {
                            animation = new DoubleAnimation(0, TimeSpan.FromSeconds(.05));
                            property = OpacityProperty;
                            useRenderTransform = false;
                            break;
                        }
                        animation = new DoubleAnimation() { To = MainGrid.ActualWidth, Duration = duration, EasingFunction = new SineEase() };
                        if (request.Message?.IsNavigationPrevented ?? false)
                        {
                            property = TranslateTransform.YProperty;
                            animation.To = MainGrid.ActualHeight;
                        }
                        else
                        {
                            property = TranslateTransform.XProperty;
                        }
                        break;
                }

                // On completion the view is removed, listeners are notified, and the transform is
                // reset so a later Show of the same view starts from a clean offset.
                animation.Completed += (sender, args) =>
                {
                    MainGrid.Children.Remove(lastView);
                    RaiseViewChanged();
                    AnimatingOut = false;
                    lastView.RenderTransform = new TranslateTransform();
                };

                AnimatingOut = true;
                // Opacity belongs to the element rather than the transform, so fades animate the
                // view itself.
                if (useRenderTransform)
                {
                    lastView.RenderTransform.BeginAnimation(property, animation);
                }
                else
                {
                    lastView.BeginAnimation(property, animation);
                }
            }
        }

        void RaiseViewChanged()
        {
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
