using System;

namespace Mvvm.Overlay
{
    /// <summary>
    /// A show overlay request whether it be a show or a hide.
    /// </summary>
    public class OverlayRequest : EventArgs
    {
        /// <summary>
        /// Both values are fixed at construction. The same type carries show and hide requests; the
        /// token is null for hide requests from unhosted messages.
        /// </summary>
        private readonly IOverlayMessage _overlayMessage;
        private readonly string _token;

        /// <summary>
        /// Initializes a new instance of the <see cref="OverlayRequest"/> class.
        /// </summary>
        /// <param name="overlayMessage">The overlay message.</param>
        /// <param name="token">The token.</param>
        public OverlayRequest(IOverlayMessage overlayMessage, string token)
        {
            _overlayMessage = overlayMessage;
            _token = token;
        }

        /// <summary>
        /// Gets the overlay message.
        /// </summary>
        /// <value>The overlay message.</value>
        public IOverlayMessage OverlayMessage
        {
            get { return _overlayMessage; }
        }

        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <value>The token.</value>
        public string Token
        {
            get { return _token; }
        }

    }
}
