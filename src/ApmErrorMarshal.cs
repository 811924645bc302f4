/*
 * Defines error and warning codes as integers: zero means no error, negative values are errors,
 * and one positive value is a warning. Each code appears twice with the same value, once as a
 * compile-time constant and once as a static readonly field.
 */
namespace NOpus
{
    internal static class ApmErrorMarshal
    {

        public const int _kNoError = 0;
        public const int _kUnspecifiedError = -1;
        public const int _kCreationFailedError = -2;
        public const int _kUnsupportedComponentError = -3;
        public const int _kUnsupportedFunctionError = -4;
        public const int _kNullPointerError = -5;
        public const int _kBadParameterError = -6;
        public const int _kBadSampleRateError = -7;
        public const int _kBadDataLengthError = -8;
        public const int _kBadNumberChannelsError = -9;
        public const int _kFileError = -10;
        public const int _kStreamParameterNotSetError = -11;
        public const int _kNotEnabledError = -12;
        /// <summary>
        /// This is the only positive code here. Checks written as value &lt; 0 will not treat it as
        /// a failure.
        /// </summary>
        public const int _kBadStreamParameterWarning = 50;
        /// <summary>
        /// These readonly copies must match the constants above pair by pair. Only the const copies
        /// can serve as case labels, enum values or attribute arguments.
        /// </summary>
        public static readonly int kNoError = 0;
        public static readonly int kUnspecifiedError = -1;
        public static readonly int kCreationFailedError = -2;
        public static readonly int kUnsupportedComponentError = -3;
        public static readonly int kUnsupportedFunctionError = -4;
        public static readonly int kNullPointerError = -5;
        public static readonly int kBadParameterError = -6;
        public static readonly int kBadSampleRateError = -7;
        public static readonly int kBadDataLengthError = -8;
        public static readonly int kBadNumberChannelsError = -9;
        public static readonly int kFileError = -10;
        public static readonly int kStreamParameterNotSetError = -11;
        public static readonly int kNotEnabledError = -12;
        public static readonly int kBadStreamParameterWarning = 50;
    }
}
