/*
 * Runner step for targets where .NET is installed that builds a reg add command. The command
 * writes a DotNet4Installed registry value holding the current date and time. The step always
 * reports it can run, has an empty title, does nothing to prepare copies or verify output, and
 * rejects any attempt to set its error mode.
 */
using System;
using System.Collections.Generic;

namespace QuabeNix.ZALVOTOInventory
{
	internal class DotNetBreadcrumbStep : Runner.IRemoteStep
    {
		public int? CodePage { get; }
		public Runner.StepErrorMode ErrorMode { get => default(Runner.StepErrorMode); set => throw new NotSupportedException(); }
		public string Title => string.Empty;
        public bool IsEnabled => true;

        public bool CanRun(Runner.IRunner runner, out string reasonForFailure, out string outputLog)
        {
            reasonForFailure = null;
            outputLog = null;

            return true;
        }

		IEnumerable<Runner.ICondition> Runner.IStep.Conditions
        {
            get
            {
                yield return new Runner.DotNetIsInstalledCondition();
            }
        }

        Runner.INestingStep Runner.IStep.NestedStepContainer { get; set; }

        public string GetCommandText(Runner.ITargetInfo e)
        {
            // The date and time come from the machine that builds the command, in that machine's
            // current culture format, and /f overwrites an existing value.
            return @"reg add ""HKLM\SOFTWARE\QuabeNix\ZALVOTO Inventory"" /v DotNet4Installed /t REG_SZ /d """ + DateTime.Now.ToShortDateString() +
                " " + DateTime.Now.ToShortTimeString() + @""" /f";
        }

        public Runner.RunAsUser? RunAs => null;

        public void PrepareCopy(Runner.IFileCopy target){}
        public void Verify(Runner.IRunner runner, Runner.IStepStatus output){}
        public bool IgnoreOutput => false;
    }
}
