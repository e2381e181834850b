/*
 * Bit and nibble helpers for byte, where bit 0 is the least significant bit, plus an array-slice
 * helper. The obsolete conversion hook has ToByteArray and FromByteArray raise the static Convert
 * event and rely on a subscriber to fill in the result.
 */
namespace System
{
    public static class ByteExtension
    {
        public static int GetBit(this byte value, int bitNumber)
        {
            return value.IsBitSet(bitNumber) ? 1 : 0;
        }

        /// <summary>
        /// Shifts the upper four bits down, so 0xB6 gives 0x0B; GetLowNibble masks the lower four
        /// bits, so 0xB6 gives 0x06.
        /// </summary>
        public static byte GetHighNibble(this byte value)
        {
            return (byte)((value >> 4) & 0xff);
        }

        public static byte GetLowNibble(this byte value)
        {
            return (byte)(value & 0x0f);
        }

        public static bool IsBitSet(this byte value, int bitNumber)
        {
            return (value >> bitNumber & 1) != 0;
        }

        /// <summary>
        /// Clears or sets one bit with a shifted mask: SetBit(0x05, 2, false) gives 0x01, and
        /// SetBit(0x01, 7, true) gives 0x81.
        /// </summary>
        public static byte SetBit(this byte value, int bitNumber, bool high)
        {
            if (!high)
            {
                return (byte)(value & ~(1 << bitNumber));
            }

            return (byte)(value | 1 << bitNumber);
        }

        public static byte GetBits(this byte value, int index, int length)
        {
            // Takes length bits starting at bit index (index + length at most 8). It shifts the
            // field to the top, where the byte cast drops the higher bits, and then shifts it down
            // to bit 0. For 0xB6 with index 2 and length 3, leftShift is 3, 0xB6 << 3 cast to byte
            // is 0xB0, and >> 5 gives 5 (binary 101).
            var leftShift = 8 - (index + length);
            var rightShift = leftShift + index;
            return (byte)((byte)(value << leftShift) >> rightShift);
        }

        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var array = new T[length];
            Array.Copy(data, index, array, 0, length);
            return array;
        }

        #region Conversion

        [Obsolete]
        public static event EventHandler<ByteExtensionEventArgs> Convert;

        [Obsolete]
        public static byte[] ToByteArray<T>(this T obj)
            where T : struct
        {
            var args = new ByteExtensionEventArgs(typeof(T), obj);
            RaiseConvert(args);
            // Here and in FromByteArray, having no subscriber, or one that leaves the output
            // property null, ends in InvalidOperationException.
            if (args.ByteArray == null) throw new InvalidOperationException();
            return args.ByteArray;
        }

        [Obsolete]
        public static void FromByteArray<T>(this byte[] bytearray, ref T obj)
            where T : struct
        {
            var args = new ByteExtensionEventArgs(typeof(T), bytearray);
            RaiseConvert(args);
            if (args.TypedObject == null) throw new InvalidOperationException();
            obj = (T) args.TypedObject;
        }

        [Obsolete]
        private static void RaiseConvert(ByteExtensionEventArgs e)
        {
            Convert?.Invoke(null, e);
        }

        public class ByteExtensionEventArgs : EventArgs
        {
            public ByteExtensionEventArgs(Type type, byte[] byteArray)
            {
                Type = type;
                ByteArray = byteArray;
            }

            public ByteExtensionEventArgs(Type type, object typedObject)
            {
                Type = type;
                TypedObject = typedObject;
            }

            public Type Type { get; }

            public object TypedObject { get; set; }

            public byte[] ByteArray { get; set; }
        }

        #endregion
    }
}
