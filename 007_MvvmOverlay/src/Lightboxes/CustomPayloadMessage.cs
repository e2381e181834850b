/*
 * Adds a typed payload to a LightboxMessage and passes the view type, and optionally a view model,
 * on to the base constructor. The payload is set once at construction and can only be read after
 * that.
 */
using System;

namespace Mvvm.Overlay.Lightboxes
{
    public class CustomPayloadMessage<T> : LightboxMessage
    {
        private readonly T _payload;

        public CustomPayloadMessage(T payload, Type viewType)
            : base(viewType)
        {
            this._payload = payload;
        }

        public CustomPayloadMessage(T payload, Type viewType, ILightboxViewModel viewModel)
            : base(viewType, viewModel)
        {
            this._payload = payload;
        }

        public T Payload
        {
            get
            {
                return this._payload;
            }
        }
    }
}
