/*
 * Holds an optional string-keyed dictionary of values as event data. The dictionary is kept as
 * passed in, not copied, so Empty gives an instance whose Bundle is null. On such an instance the
 * indexer fails, while TryGetValue returns false with a null value.
 */
using System;
using System.Collections.Generic;

namespace Mvvm.Overlay.Lightboxes
{
    public class BundleEventArgs : EventArgs
    {
        private readonly Dictionary<string, object> _bundle;

        public BundleEventArgs(Dictionary<string, object> responseBundle)
        {
            this._bundle = responseBundle;
        }

        /// <summary>
        /// Builds a new instance on every read rather than returning a shared one.
        /// </summary>
        public static BundleEventArgs Empty
        {
            get
            {
                return new BundleEventArgs(null);
            }
        }

        public IReadOnlyDictionary<string, object> Bundle
        {
            get
            {
                return this._bundle;
            }
        }

        public object this[string key]
        {
            get
            {
                return this._bundle[key];
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            if (this._bundle == null)
            {
                value = null;
                return false;
            }

            return this._bundle.TryGetValue(key, out value);
        }
    }
}
