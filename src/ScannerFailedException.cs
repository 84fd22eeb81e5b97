using QuabeNix.Runner;
using System;
using System.Runtime.Serialization;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// A scanner that ran but returned a non-zero code; the code is kept for callers.
    /// </summary>
    [Serializable]
    sealed class ScannerFailedException : RunnerException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScannerFailedException"/> class.
        /// </summary>
        public ScannerFailedException(int errorCode)
            : base("Scanner failed with error code " + errorCode)
        {
            // ErrorCode is set only by this constructor; the copy in Data travels with the
            // exception's own serialized data.
            ErrorCode = errorCode;
            Data["Error Code"] = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScannerFailedException"/> class.
        /// </summary>
        /// <param name="info">
        /// The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The <see cref="StreamingContext"/> that contains contextual information about the source or destination.
        /// </param>
        ScannerFailedException([NotNull] SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public int ErrorCode { get; private set; }
    }
}
