/*
 * Tests screen navigation driven by messages. Showing a PageMessage resolves a PageViewModel from
 * the Ninject kernel for the message's ViewContext and passes it to the IViewHost. Each test
 * builds a Locator bound to a recording Host and disposes it through using. The tests check
 * view-model reuse per context, cleanup on hide and on context cleaning, back navigation, and
 * notifications sent to the host.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Ninject;
using Xunit;

namespace Tests.Mvvm
{
    // The hubs are static, so these tests stay in one class and run one after another.
    public class NavigationTests
    {
        private class Host : IViewHost
        {
            /// <summary>
            /// Each show and hide is recorded as a string, so tests can compare the exact sequence.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public readonly List<NotificationRequest> Notifications = new List<NotificationRequest>();

            public void ShowView(ScreenRequest request, ViewModelBase viewModel) => Calls.Add($"show {viewModel.GetType().Name} reshow={request.IsReshow}");
            public void HideView(ScreenRequest request) => Calls.Add("hide");
            public void ShowNotification(NotificationRequest notification) => Notifications.Add(notification);
        }

        private class Locator : ViewModelLocatorBase
        {
            /// <summary>
            /// The kernel is created after the base constructor runs, and IViewHost is bound to
            /// hand back this test's host on every resolve.
            /// </summary>
            public Locator(IViewHost host) : base(null)
            {
                Kernel = new StandardKernel();
                Kernel.Bind<IViewHost>().ToMethod(_ => host);
            }
        }

        /// <summary>
        /// Has no members; it is bound only so the kernel can supply PageViewModel's constructor
        /// argument, which a test checks is not null.
        /// </summary>
        public class Service
        {
        }

        public class PageViewModel : ScreenViewModel<PageMessage>
        {
            public PageViewModel(Service service) => Service = service;
            public Service Service { get; }
            public List<PageMessage> Loads { get; } = new List<PageMessage>();
            public int Cleanups { get; private set; }
            public bool Unsaved { get; set; }
            public override void OnLoad(PageMessage message) => Loads.Add(message);
            /// <summary>
            /// With Unsaved set, the view model marks back navigation as handled, and the screen is
            /// expected to stay shown.
            /// </summary>
            public override void OnNavigateBack(BackNavigationArgs args) => args.Handled = Unsaved;
            public override void Cleanup() => Cleanups++;
        }

        public class PageMessage : ScreenChangeMessage<PageViewModel>
        {
            public PageMessage(ViewContext context) : base(context)
            {
            }

            protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
            {
                base.OnShow(viewHost, viewModel, isReshow);
                // Runs after base.OnShow and records this message, which is how Loads gathers each
                // message shown for this view model.
                ViewModel.OnLoad(this);
            }
        }

        [Fact]
        public void ShowBringsUpOneViewModelPerContext()
        {
            var host = new Host();
            using (new Locator(host))
            {
                var first = new PageMessage(ViewContext.CleanOnMain);
                first.Show();
                var vm = first.ViewModel;
                Assert.NotNull(vm.Service);
                Assert.Equal(new[] { first }, vm.Loads);

                var second = new PageMessage(ViewContext.CleanOnMain);
                second.Show();
                // A second message in the same context gets the same view model, but it is still a
                // first show, hence reshow=False below.
                Assert.Same(vm, second.ViewModel);
                Assert.Equal(new[] { first, second }, vm.Loads);

                var other = new PageMessage(new ViewContext("other"));
                other.Show();
                Assert.NotSame(vm, other.ViewModel);

                // Showing the first message again gives the fourth and only reshow=True entry.
                first.Show();
                Assert.Equal(new[] { "show PageViewModel reshow=False", "show PageViewModel reshow=False", "show PageViewModel reshow=False", "show PageViewModel reshow=True" }, host.Calls);
            }
        }

        [Fact]
        public void AnyContextStoresTheNewViewModelUnderTheContextItsCreateActionGives()
        {
            using (var locator = new Locator(new Host()))
            {
                var creates = 0;
                // Asked for any context, the new view model is stored under the context that the
                // callback returns, and the callback runs once.
                var vm = locator.GetFromKernel<PageViewModel>(ViewContext.Any, false, created => { creates++; return ViewContext.CleanOnMain; });

                Assert.Equal(1, creates);
                Assert.Same(vm, locator.GetFromKernel<PageViewModel>(ViewContext.CleanOnMain, false));
            }
        }

        [Fact]
        public void HideAndContextCleaningCleanUpViewModels()
        {
            var host = new Host();
            using (new Locator(host))
            {
                var main = new PageMessage(ViewContext.CleanOnMain);
                var other = new PageMessage(new ViewContext("other"));
                main.Show();
                other.Show();

                main.Hide();
                Assert.Equal("hide", host.Calls[host.Calls.Count - 1]);
                // Hiding cleans only the hidden message's view model; the one in the other context
                // is untouched.
                Assert.Equal(1, main.ViewModel.Cleanups);
                Assert.Equal(0, other.ViewModel.Cleanups);

                ViewContextHub.Clean(other.ViewContext);
                Assert.Equal(1, other.ViewModel.Cleanups);

                var again = new PageMessage(ViewContext.CleanOnMain);
                again.Show();
                // The cleaned view model is not reused, so a new show in the same context gets a
                // fresh one.
                Assert.NotSame(main.ViewModel, again.ViewModel);
            }
        }

        [Fact]
        public void BackNavigationHidesTheTopScreenUnlessItsViewModelHandlesIt()
        {
            var host = new Host();
            using (var locator = new Locator(host))
            {
                var message = new PageMessage(ViewContext.CleanOnMain);
                message.Show();
                message.ViewModel.Unsaved = true;

                // True even when the view model handled the request, so the return value alone
                // does not tell whether the screen closed.
                Assert.True(locator.NavigateBack());
                Assert.True(message.IsShown);

                message.ViewModel.Unsaved = false;
                Assert.True(locator.NavigateBack());
                Assert.False(message.IsShown);
                Assert.Equal("hide", host.Calls[host.Calls.Count - 1]);
                // With no screen left on top, back navigation reports false.
                Assert.False(locator.NavigateBack());
            }
        }

        [Fact]
        public void NotificationsReachTheViewHost()
        {
            var host = new Host();
            using (new Locator(host))
            {
                var chosen = false;
                // The action passed here is expected to be the warning's first action, run
                // directly below.
                UserNotification.SendWarning("Save?", "Unsaved", UserNotificationAction.ForAction(() => chosen = true, "Save"));
                UserNotification.SendError("Lost connection.", "Connection Lost");
                ToastNotification.SendSuccess("Done.", "Install");

                Assert.Equal(3, host.Notifications.Count);
                var warning = host.Notifications[0];
                Assert.Equal((NotificationKind.User, NotificationSeverity.Warning, "Unsaved"), (warning.Kind, warning.Severity, warning.Title));
                warning.Actions[0].Action();
                Assert.True(chosen);

                // A notification that stays gets a way to dismiss it; a toast goes by itself.
                Assert.Equal("OK", Assert.Single(host.Notifications[1].Actions).Label);
                Assert.Equal(NotificationKind.Toast, host.Notifications[2].Kind);
                Assert.Empty(host.Notifications[2].Actions);
            }
        }
    }
}
