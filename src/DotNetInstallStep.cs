/*
 * Installs .NET Framework 4.0 on a remote target as a runner step. On Windows Server 2008 and 2008
 * R2 it writes a local command file holding a DISM enable-feature line and has the target run it
 * through cmd.exe. On every other version it copies the configured installer and runs it with
 * /quiet /norestart. PrepareCopy records the generated file path, and Verify later deletes that
 * file and maps the return code to success or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTOInventory
{
	internal sealed class DotNetInstallStep : IRemoteStep
	{
		private const string CommandFileName = "install-net-4.0.cmd";
		private const string DismCommandLine = @"dism /online /enable-feature /featurename:NetFx4 /All /Quiet";
		private const string PowershellCommandLine = @"powershell -command import-module servermanager ; add-windowsfeature net-framework-core";

		private string _sourceCommandPath;

		public int? CodePage => null;

		public DotNetInstallStep(IOperatingSystemInfo os)
		{
			WindowsVersion = os.OsVersion;
			// Fails at construction, before anything is copied, when the installer is needed but
			// missing locally; the two DISM versions skip this check.
			if (IsExeInstall && File.Exists(SystemSettings.DotNetSettings.Current.InstallerPath) == false)
			{
				throw new DotNetInstallerFileNotFoundException(SystemSettings.DotNetSettings.Current.InstallerPath);
			}
		}

		/// <summary>
		/// Uses the same version split as the switch in PrepareCopy, so the command line matches
		/// the file that was staged.
		/// </summary>
		private bool IsExeInstall => WindowsVersion.IsNotOneOf(OperatingSystemVersion.Win2008, OperatingSystemVersion.Win2008_R2);
		private OperatingSystemVersion WindowsVersion { get; set; }
		INestingStep IStep.NestedStepContainer { get; set; }

		public bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog)
		{
			reasonForFailure = string.Empty;
			outputLog = string.Empty;
			return true;
		}

		IEnumerable<ICondition> IStep.Conditions
		{
			get { yield break; }
		}

		public bool RequiresInitialize => false;

		public string GetCommandText(ITargetInfo e)
		{
			if (IsExeInstall)
			{
				// Only the installer's file name goes on the command line; its local directory is
				// dropped.
				return Path.GetFileName(SystemSettings.DotNetSettings.Current.InstallerPath) + " /quiet /norestart";
			}
			return "cmd.exe /c call install-net-4.0.cmd";
		}

		public StepErrorMode ErrorMode
		{
			get { return StepErrorMode.CancelStep; }
			set { throw new NotSupportedException(); }
		}

		public bool IsEnabled => true;

		public void PrepareCopy(IFileCopy target)
		{
			switch (WindowsVersion)
			{
				case OperatingSystemVersion.Win2008:
				case OperatingSystemVersion.Win2008_R2:
					// The path is kept in _sourceCommandPath so that Verify can delete the file
					// afterwards.
					_sourceCommandPath = Path.Combine(TempFolder.User.Process.Name, CommandFileName);
					File.WriteAllBytes(_sourceCommandPath, Encoding.ASCII.GetBytes(DismCommandLine));
					target.AddFileToExec(_sourceCommandPath, true);
					break;
				default:
					target.AddFileToExec(SystemSettings.DotNetSettings.Current.InstallerPath, false);
					break;
			}
		}

		public RunAsUser? RunAs => null;

		public string Title => string.Empty;

		public void Verify(IRunner runner, IStepStatus output)
		{
			// Cleanup runs before the return-code checks, so the generated file is removed even
			// when a check throws; on the installer path the field stays unset.
			if (_sourceCommandPath.IsNotEmpty())
			{
				FileSystem.TryDeleteFile(_sourceCommandPath);
			}

			// The two specific codes are tested before the generic nonzero case; otherwise they
			// would surface only as a plain failure with the number.
			if (output.ReturnCode == 3010)
			{
				throw new DotNetRequiresInstallationRequiresRebootException(output.ReturnCode);
			}

			if (output.ReturnCode == 536870921)
			{
				throw new DotNetInstallFailedException(".NET Install failed due to insufficient disk space");
			}

			if (output.ReturnCode != 0)
			{
				throw new DotNetInstallFailedException(output.ReturnCode.AsInt());
			}
		}

		public bool IgnoreOutput => false;
	}

	[Serializable]
	internal sealed class DotNetInstallFailedException : RunnerException
	{
		public DotNetInstallFailedException(string message)
			: base(message)
		{
		}

		public DotNetInstallFailedException(int returnCode)
			: base(".NET installation failed with error code " + returnCode)
		{
		}

		private DotNetInstallFailedException([NotNull] SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
