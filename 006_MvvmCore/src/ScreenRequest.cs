namespace Mvvm.Core
{
    public enum ScreenRequestType
    {
        Screen,
        Dialog
    }

    /// <summary>
    /// How a view enters and leaves; Default slides in from the side (or from below when
    /// navigation is prevented) and fades dialogs that can be backed out of.
    /// </summary>
    public enum AnimationType
    {
        Default,
        None,
        SlideIn,
        SlideUp,
        FadeIn
    }

    /// <summary>
    /// One show or hide of a message, handed from ScreenChangerHub to the locator and its view host.
    /// </summary>
    public class ScreenRequest
    {
        public ScreenRequest(ScreenChangeMessage message, ScreenRequestType type, bool isReshow)
        {
            Message = message;
            Type = type;
            IsReshow = isReshow;
        }

        public ScreenChangeMessage Message { get; }

        public ScreenRequestType Type { get; }

        /// <summary>
        /// True when the message was shown again while it was still shown.
        /// </summary>
        public bool IsReshow { get; }
    }
}
