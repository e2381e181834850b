/*
 * Relays overlay show and hide requests from messages to whatever subscribes to two static events,
 * so a message and its host never reference each other directly. Show requests carry the token the
 * caller passes in. Hide requests take the token from the message's current host, or null when it
 * has none. Handlers run synchronously on the calling thread.
 */
using System;
using Mvvm.Overlay.ViewModels;

namespace Mvvm.Overlay
{
    /// <summary>
    /// DEPRICATED
    /// The singleton class that keep track of the requests.
    /// </summary>
    [Obsolete]
    public static class OverlayHub
    {
        /// <summary>
        /// Occurs when [show overlay request].
        /// </summary>
        public static event EventHandler<OverlayRequest> ShowOverlayRequest;
        /// <summary>
        /// Occurs when [hide overlay request].
        /// </summary>
        public static event EventHandler<OverlayRequest> HideOverlayRequest;

        private static void RaiseHideOverlayRequest(OverlayRequest e)
        {
            // Copying the event to a local before the null check keeps a handler removed on
            // another thread from leaving a null delegate to invoke.
            EventHandler<OverlayRequest> handler = HideOverlayRequest;
            // Hide handlers get a null sender, so they must read the message from the request.
            if (handler != null) handler(null, e);
        }

        internal static void SendShowOverlayRequest(IOverlayMessage overlayMessage, string token)
        {
            RaiseShowOverlayRequest(overlayMessage, token);
        }

        internal static void SendHideOverlayRequest(IOverlayMessage overlayMessage)
        {
            // A message not yet attached to a host produces a request with a null token.
            var token = overlayMessage.Host == null ? null : overlayMessage.Host.Token;
            RaiseHideOverlayRequest(new OverlayRequest(overlayMessage, token));
        }

        private static void RaiseShowOverlayRequest(IOverlayMessage msg, string token)
        {
           EventHandler<OverlayRequest> handler = ShowOverlayRequest;
            // Unlike the hide path, the sender here is the message itself.
            if (handler != null) handler(msg, new OverlayRequest(msg, token));
        }
           
    }
}
