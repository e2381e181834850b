using Mvvm.Core;
using Mvvm.Core.Services;

namespace Mvvm.Overlay.Lightboxes
{
    /// <summary>
    /// Binds LightboxViewModel to messages that carry a payload of type T, and adds no members.
    /// </summary>
    public abstract class GenericLightboxViewModel<T> : LightboxViewModel<CustomPayloadMessage<T>>
    {
    }
}
