using System;
namespace MD5
{
    /// <summary>
    /// Class to represent the event encapsulation for the MD5FingerPrint About
    /// to Change event.
    /// </summary>
    class MD5ChangingEventArgs : EventArgs
    {
        /// <summary>
        /// Construct a new instance with a clone of the given 'MessageData'
        /// 'ByteArray'
        /// </summary>
        public MD5ChangingEventArgs( byte[] data )
        {
            // The copy is stored in a local variable only and dropped when the constructor
            // returns. Nothing from data is kept on the instance.
            byte[] dataToCloneForListeners = new byte[data.Length];
            for (int i= 0; i < data.Length; i++)
            {
                dataToCloneForListeners[ i ] = data[ i ];
            }
            
        }

        public MD5ChangingEventArgs( string data )
        {
            // Casting each char to byte keeps only the low 8 bits, so characters above 255 lose
            // data.
            byte[] dataToCloneForListeners = new byte[data.Length];
            for (int i= 0; i < data.Length; i++)
            {
                dataToCloneForListeners[ i ] = (byte) data[ i ];
            }
            
        }
    }

    /// <summary>
    /// Class to represent the event encapsulation for the MD5FingerPrint Calculated
    /// event.
    /// </summary>
    class MD5ChangedEventArgs : EventArgs
    {
        /// <summary>
        /// ReadOnly field to represent the new Changed Fingerprint
        /// </summary>
        public readonly string FingerPrint;

        /// <summary>
        /// Construct a new instance with a clone of the given 'MessageData'
        /// 'ByteArray'
        /// </summary>
        public MD5ChangedEventArgs( byte[] data, string HashedValue )
        {
            byte[] dataToCloneForListeners = new byte[data.Length];
            for (int i= 0; i < data.Length; i++)
            {
                dataToCloneForListeners[ i ] = data[ i ];
            }
            // Only HashedValue is kept. The data copy above is never stored on the instance.
            this.FingerPrint = HashedValue;
        }

        public MD5ChangedEventArgs( string data, string HashedValue )
        {
            // Each char is truncated to its low byte, and the resulting array is not kept.
            byte[] dataToCloneForListeners = new byte[data.Length];
            for (int i= 0; i < data.Length; i++)
            {
                dataToCloneForListeners[ i ] = (byte) data[ i ];
            }
            this.FingerPrint = HashedValue;
        }
    }
}
