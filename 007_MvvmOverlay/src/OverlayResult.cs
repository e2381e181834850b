/*
 * Carries the outcome of an overlay as an OverlayMessageResult plus an optional payload, and a
 * generic subclass returns that payload typed. Equality is by value: two results match when their
 * kind, payload and exact runtime type agree, and == and != go through the same check.
 */
using System;

namespace Mvvm.Overlay
{
    public class OverlayResult<T> : OverlayResult
    {
        /// <summary>
        /// The payload is stored untyped in the base and cast back on each read.
        /// </summary>
        public OverlayResult(OverlayMessageResult result, T data)
            : base(result,data)
        {
        }
       
        public new T Data
        {
            // The cast throws if the stored object is not a T; a null payload gives null for
            // reference types but throws for a non-nullable value type.
            get { return (T) base.Data; }
        }
    }
    public class OverlayResult : System.EventArgs
    {
        public OverlayResult(OverlayMessageResult result, object data)
        {
            Result = result;
            this._data = data;
        }

        public OverlayResult(OverlayMessageResult result):this(result,null)
        {
         
        }

        public OverlayMessageResult Result { get; private set; }
        private readonly object _data;

        public object Data
        {
            get { return _data; }

        }

        public static OverlayResult Cancelled
        {
            get
            {
                // Each access builds a new instance, so compare with == or Equals rather than by
                // reference.
                return new OverlayResult(OverlayMessageResult.Cancel);
            }
        }

        public static OverlayResult NoData
        {
            get
            {
                return new OverlayResult(OverlayMessageResult.None);
            }
        }

        protected bool Equals(OverlayResult other)
        {
            return Result == other.Result && Equals(_data, other._data);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requiring the exact type means an OverlayResult never equals an OverlayResult<T>
            // with the same fields.
            if (obj.GetType() != GetType())
                return false;
            return Equals((OverlayResult) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The prime 397 spreads the kind across the bits before XOR with the payload hash;
                // unchecked lets the product wrap instead of throwing.
                return ((int) Result*397) ^ (_data != null ? _data.GetHashCode() : 0);
            }
        }

        public static bool operator ==(OverlayResult left, OverlayResult right)
        {
            // The static object.Equals treats two nulls as equal and one null as unequal, and
            // otherwise calls the virtual Equals.
            return Equals(left, right);
        }

        public static bool operator !=(OverlayResult left, OverlayResult right)
        {
            return !Equals(left, right);
        }
    }
}
