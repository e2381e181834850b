/*
 * Builds notification requests and broadcasts them. The static helper classes each fix a kind,
 * severity and priority for a common case and pass the message through NotificationHub.Send. Send
 * builds a NotificationRequest and raises NotificationSent with a null sender, since the hub is
 * static. Send also makes sure that each non-toast request carries at least one action and that no
 * request has a null action list.
 */
using System;
using System.Collections.Generic;

namespace Mvvm.Core.Notification
{
    /// <summary>
    /// Smaller is more urgent.
    /// </summary>
    public enum NotificationPriority
    {
        /// <summary>
        /// Values run from 0 for Critical to 4 for Information, so sorting ascending puts the most
        /// urgent first.
        /// </summary>
        Critical,
        High,
        Warning,
        Normal,
        Information
    }

    public enum NotificationSeverity
    {
        Normal,
        Success,
        Warning,
        Error
    }

    public enum NotificationKind
    {
        /// <summary>Goes away by itself.</summary>
        Toast,
        /// <summary>Stays until one of its actions is chosen.</summary>
        User,
        /// <summary>Goes before all others and stays until one of its actions is chosen.</summary>
        Blocking
    }

    public class UserNotificationAction
    {
        /// <summary>
        /// The constructor is private, so actions are made only through ForAction or NoOp.
        /// </summary>
        private UserNotificationAction(Action action, string label)
        {
            Action = action;
            Label = label;
        }

        public Action Action { get; }

        public string Label { get; }

        public static UserNotificationAction ForAction(Action action, string label)
        {
            return new UserNotificationAction(action, label);
        }

        /// <summary>
        /// Carries only a label; its Action is null.
        /// </summary>
        public static UserNotificationAction NoOp(string label)
        {
            return new UserNotificationAction(null, label);
        }
    }

    public class NotificationRequest
    {
        /// <summary>
        /// The actions list is kept as the same reference that was passed in, not copied.
        /// </summary>
        public NotificationRequest(NotificationKind kind, NotificationSeverity severity, NotificationPriority priority, string message, string title, IReadOnlyList<UserNotificationAction> actions)
        {
            Kind = kind;
            Severity = severity;
            Priority = priority;
            Message = message;
            Title = title;
            Actions = actions;
        }

        public NotificationKind Kind { get; }
        public NotificationSeverity Severity { get; }
        public NotificationPriority Priority { get; }
        public string Message { get; }
        public string Title { get; }
        public IReadOnlyList<UserNotificationAction> Actions { get; }
    }

    /// <summary>
    /// Carries notifications to the view model locator, which hands them to its view host.
    /// </summary>
    public static class NotificationHub
    {
        public static event EventHandler<NotificationRequest> NotificationSent;

        /// <summary>
        /// Example: UserNotification.SendNormal passes null and gets a single "OK" no-op action,
        /// while a toast with null gets an empty array.
        /// </summary>
        internal static void Send(NotificationKind kind, NotificationSeverity severity, NotificationPriority priority, string message, string title, UserNotificationAction[] actions)
        {
            // A notification that stays needs at least one way to dismiss it.
            if (kind != NotificationKind.Toast && (actions == null || actions.Length == 0))
                actions = new[] { UserNotificationAction.NoOp("OK") };
            // The ?? only applies to toasts, because every other kind already has at least one
            // action here.
            NotificationSent?.Invoke(null, new NotificationRequest(kind, severity, priority, message, title, actions ?? new UserNotificationAction[0]));
        }
    }

    public static class ToastNotification
    {
        /// <summary>
        /// Toasts never carry actions. Warning toasts use Warning priority and error toasts use
        /// High priority; the others use Normal.
        /// </summary>
        public static void SendNormal(string message, string title) => NotificationHub.Send(NotificationKind.Toast, NotificationSeverity.Normal, NotificationPriority.Normal, message, title, null);

        public static void SendSuccess(string message, string title) => NotificationHub.Send(NotificationKind.Toast, NotificationSeverity.Success, NotificationPriority.Normal, message, title, null);

        public static void SendWarning(string message, string title) => NotificationHub.Send(NotificationKind.Toast, NotificationSeverity.Warning, NotificationPriority.Warning, message, title, null);

        public static void SendError(string message, string title) => NotificationHub.Send(NotificationKind.Toast, NotificationSeverity.Error, NotificationPriority.High, message, title, null);
    }

    public static class UserNotification
    {
        public static void SendNormal(string message, string title) => NotificationHub.Send(NotificationKind.User, NotificationSeverity.Normal, NotificationPriority.Normal, message, title, null);

        public static void SendSuccess(string message, string title) => NotificationHub.Send(NotificationKind.User, NotificationSeverity.Success, NotificationPriority.Normal, message, title, null);

        /// <summary>
        /// Defaults to Warning priority. Calling with no actions leaves the params array empty, so
        /// Send adds the "OK" action.
        /// </summary>
        public static void SendWarning(string message, string title, params UserNotificationAction[] actions) => SendWarning(message, title, NotificationPriority.Warning, actions);

        public static void SendWarning(string message, string title, NotificationPriority priority, params UserNotificationAction[] actions) => NotificationHub.Send(NotificationKind.User, NotificationSeverity.Warning, priority, message, title, actions);

        public static void SendError(string message, string title) => NotificationHub.Send(NotificationKind.User, NotificationSeverity.Error, NotificationPriority.High, message, title, null);
    }

    public static class BlockingUserNotification
    {
        /// <summary>
        /// Blocking notifications always go out with Critical priority, whatever their severity.
        /// </summary>
        public static void SendNormal(string message, string title, params UserNotificationAction[] actions) => NotificationHub.Send(NotificationKind.Blocking, NotificationSeverity.Normal, NotificationPriority.Critical, message, title, actions);
    }
}
