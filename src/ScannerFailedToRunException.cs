using QuabeNix.Runner;
using System;
using System.Runtime.Serialization;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// The scanner could not be started at all. The private constructor lets the exception be
    /// deserialized as a Serializable type.
    /// </summary>
    [Serializable]
    sealed class ScannerFailedToRunException : RunnerException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScannerFailedToRunException"/> class.
        /// </summary>
        public ScannerFailedToRunException()
            : base("Scanner failed to run")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScannerFailedToRunException"/> class.
        /// </summary>
        /// <param name="info">
        /// The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The <see cref="StreamingContext"/> that contains contextual information about the source or destination.
        /// </param>
        ScannerFailedToRunException([NotNull] SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
