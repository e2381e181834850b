// Stand-in for Microsoft.AppCenter (analytics and crash reporting), which no served registry has.
// It sends nothing: once started with the analytics or crashes service, it records each event and
// error in memory, with the user id set at that time. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        internal static readonly List<Type> Started = new List<Type>();

        public static string UserId { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            if (string.IsNullOrEmpty(appSecret)) throw new ArgumentException("An app secret is required.", nameof(appSecret));
            lock (Started) Started.AddRange(services.Except(Started).ToArray());
        }

        public static void SetUserId(string userId)
        {
            UserId = userId;
        }

        internal static bool IsStarted(Type service)
        {
            lock (Started) return Started.Contains(service);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static readonly List<(string Name, IDictionary<string, string> Properties, string UserId)> Events = new List<(string, IDictionary<string, string>, string)>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsStarted(typeof(Analytics))) return;
            lock (Events) Events.Add((name, properties, AppCenter.UserId));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
        public string FileName { get; private set; }

        public string Text { get; private set; }

        /// <summary>
        /// Keeps the text as given, while the library's attachment holds it as UTF-8 bytes with a
        /// text/plain content type.
        /// </summary>
        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return new ErrorAttachmentLog { Text = text, FileName = fileName };
        }
    }

    public static class Crashes
    {
        public static readonly List<(Exception Error, IDictionary<string, string> Properties, ErrorAttachmentLog[] Attachments)> Errors = new List<(Exception, IDictionary<string, string>, ErrorAttachmentLog[])>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            if (!AppCenter.IsStarted(typeof(Crashes))) return;
            lock (Errors) Errors.Add((exception, properties, attachments));
        }
    }
}
