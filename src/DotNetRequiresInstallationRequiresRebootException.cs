/*
 * Runner exception for a target that needs a reboot to finish installing .NET. The installer's
 * return code, which may be null, is stored in the exception data under ReturnCode.
 */
using System;
using System.Runtime.Serialization;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTOInventory
{
	[Serializable]
	public sealed class DotNetRequiresInstallationRequiresRebootException : RunnerException
	{
		public DotNetRequiresInstallationRequiresRebootException(int? returnCode) : base("Target requires reboot to complete .Net installation")
		{
			this.SetData("ReturnCode", returnCode);
		}

		/// <summary>
		/// Deserialization constructor for the serializable exception pattern.
		/// </summary>
		DotNetRequiresInstallationRequiresRebootException([NotNull] SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
