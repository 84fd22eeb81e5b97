// Replacement of the maker's QuabeNix framework: the step model of the runner that commands
// remote computers.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuabeNix.Runner
{
    /// <summary>
    /// Defines the step model of a runner: a step carries conditions, each testing a target and
    /// returning a pass or a failure with a reason through the TestResult factory, whose Passed
    /// gives an empty reason. DotNetIsInstalledCondition passes only when the target's installed
    /// software reports .NET. TargetOfflineException puts the host name and the inner exception's
    /// message into Data instead of passing the inner exception on, so InnerException stays null.
    /// The two PowerShell exceptions derive from Exception, not RunnerException.
    /// </summary>
    public interface INestingStep
    {
    }

    public interface ITestResult
    {
        bool IsPassed { get; }

        string Reason { get; }
    }

    public static class TestResult
    {
        public static ITestResult Passed() => new Result(true, string.Empty);

        internal static ITestResult Failed(string reason) => new Result(false, reason);

        private sealed class Result : ITestResult
        {
            internal Result(bool isPassed, string reason)
            {
                IsPassed = isPassed;
                Reason = reason;
            }

            public bool IsPassed { get; }

            public string Reason { get; }
        }
    }

    public interface ICondition
    {
        bool RequiresTarget { get; }

        ITestResult Test(ITargetInfo target);
    }

    /// <summary>
    /// Passes when the target has the .NET runtime the scanner needs.
    /// </summary>
    public sealed class DotNetIsInstalledCondition : ICondition
    {
        public bool RequiresTarget => true;

        public ITestResult Test(ITargetInfo target) =>
            target.InstalledSoftware.IsDotNetInstalled ? TestResult.Passed() : TestResult.Failed(".NET is not installed on the target");
    }

    public enum StepErrorMode
    {
        CancelStep,
        Ignore
    }

    public enum RunAsUser
    {
        SystemWithWmi,
        FullSidWithWmi
    }

    public enum RunnerStage
    {
        Starting,
        Connecting,
        Copying,
        Running,
        Saving,
        Successful,
        Aborting,
        Failed
    }

    public enum PowerShellVersion
    {
        None,
        Installed
    }

    public enum OperatingSystemVersion
    {
        Unknown,
        Win2008,
        Win2008_R2
    }

    public interface IStep
    {
        IEnumerable<ICondition> Conditions { get; }

        INestingStep NestedStepContainer { get; set; }

        string Title { get; }

        bool IsEnabled { get; }

        StepErrorMode ErrorMode { get; set; }

        bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog);
    }

    public interface IRemoteStep : IStep
    {
        int? CodePage { get; }

        RunAsUser? RunAs { get; }

        bool IgnoreOutput { get; }

        string GetCommandText(ITargetInfo target);

        void PrepareCopy(IFileCopy target);

        void Verify(IRunner runner, IStepStatus output);
    }

    public interface ITargetInfo
    {
        IInstalledSoftware InstalledSoftware { get; }
    }

    public interface IInstalledSoftware
    {
        PowerShellVersion PowerShellVersion { get; }

        bool IsDotNetInstalled { get; }
    }

    public interface IOperatingSystemInfo
    {
        OperatingSystemVersion OsVersion { get; }
    }

    public interface IFileCopy
    {
        void AddFileToExec(string sourcePath, bool deleteAfter = false);

        void AddFileToExec(string sourcePath, string targetName, bool deleteAfter, bool overwrite);

        void AddFileToPush(TempFile file, string targetName);
    }

    public interface IStepStatus
    {
        int? ReturnCode { get; }

        string Output { get; }
    }

    [Serializable]
    public class RunnerException : Exception
    {
        public RunnerException(string message)
            : base(message)
        {
        }

        protected RunnerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// No step of the runner could run on the target, for example because the target lacks .NET.
    /// </summary>
    [Serializable]
    public sealed class NoStepsException : RunnerException
    {
        public NoStepsException()
            : base("No step could run on the target")
        {
        }

        private NoStepsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class TargetOfflineException : RunnerException
    {
        public TargetOfflineException(string hostName, Exception inner)
            : base("Target " + hostName + " is offline or its name does not resolve")
        {
            Data["HostName"] = hostName;
            Data["Reason"] = inner?.Message;
        }

        private TargetOfflineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class PowerShellVersionUnsupportedException : Exception
    {
        public PowerShellVersionUnsupportedException()
            : base("PowerShell is not installed on the target")
        {
        }
    }

    [Serializable]
    public sealed class PowerShellErrorPSSecurityException : Exception
    {
        public PowerShellErrorPSSecurityException()
            : base("The PowerShell script was refused by the target's security policy")
        {
        }
    }
}
