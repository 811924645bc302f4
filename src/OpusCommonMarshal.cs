using System;

namespace NOpus
{
    /// <summary>
    /// Turns native Opus return codes into managed exceptions, so callers never have to check
    /// negative results themselves.
    /// </summary>
    internal static class OpusCommonMarshal
    {
        private const Int32 _OPUS_OK = (0) /* No error */;
        private const Int32 _OPUS_BAD_ARG = (-1) /* One or more invalid/out of range arguments */;
        private const Int32 _OPUS_BUFFER_TOO_SMALL = (-2);
        private const Int32 _OPUS_INTERNAL_ERROR = (-3) /* An internal error was detected */;
        private const Int32 _OPUS_INVALID_PACKET = (-4) /* The compressed data passed is corrupted */;
        private const Int32 _OPUS_UNIMPLEMENTED = (-5) /* Invalid/unsupported request number */;
        private const Int32 _OPUS_INVALID_STATE = (-6) /* An encoder or decoder structure is invalid or already freed */;
        private const Int32 _OPUS_ALLOC_FAIL = (-7) /* Memory allocation has failed */;




        /// <summary>
        /// Zero and every positive value return without throwing, because Opus calls return byte or
        /// sample counts on success. A negative code not listed below throws a plain
        /// ApplicationException.
        /// </summary>
        public static void ThrowOnErrorCode(int error)
        {
            // The case labels must be constants, which is why the private const copies exist next
            // to the readonly fields.
            switch(error)
            {
                case _OPUS_OK:
                    break;
                case _OPUS_BAD_ARG:
                    throw new ArgumentException();
                case _OPUS_BUFFER_TOO_SMALL:
                    throw new ArgumentException("buffer too small");
                case _OPUS_INTERNAL_ERROR:
                    throw new ApplicationException("Opus internal error");
                case _OPUS_INVALID_PACKET:
                    throw new ArgumentException("invalid packet");
                case _OPUS_UNIMPLEMENTED:
                    throw new NotImplementedException();
                case _OPUS_INVALID_STATE:
                    throw new InvalidOperationException("invalid state");
                case _OPUS_ALLOC_FAIL:
                    throw new OutOfMemoryException();
                default:
                    if (error < 0)
                        throw new ApplicationException();
                    break;
            }
        }

        /// <summary>
        /// Readonly copies of the codes above for use outside switch statements. Keep them equal to
        /// the private consts.
        /// </summary>
        public static readonly int OPUS_OK = (0) /* No error */;
        public static readonly int OPUS_BAD_ARG = (-1) /* One or more invalid/out of range arguments */;
        public static readonly int OPUS_BUFFER_TOO_SMALL = (-2);
        public static readonly int OPUS_INTERNAL_ERROR = (-3) /* An internal error was detected */;
        public static readonly int OPUS_INVALID_PACKET = (-4) /* The compressed data passed is corrupted */;
        public static readonly int OPUS_UNIMPLEMENTED = (-5) /* Invalid/unsupported request number */;
        public static readonly int OPUS_INVALID_STATE = (-6) /* An encoder or decoder structure is invalid or already freed */;
        public static readonly int OPUS_ALLOC_FAIL = (-7) /* Memory allocation has failed */;

    }

}
