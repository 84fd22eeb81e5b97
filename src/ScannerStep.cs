/*
 * Runs the scanner on a remote target as one step and brings its result database back. The static
 * constructor builds one shared list of local files to copy. PrepareCopy queues those files and
 * the scan's start database under the name scanner.db. After the run, Verify copies scanner.db
 * from the runner's exec path to the scan's finished path. Verify reports most failures through
 * the Error property instead of throwing.
 */
using QuabeNix.Runner;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Steps to run the scanner remotely
    /// </summary>
    internal sealed class ScannerStep : IRemoteStep
    {
        /// <summary>
        /// Holds full paths found in the executing assembly's directory. Only the static
        /// constructor fills it, and every instance shares it.
        /// </summary>
        [NotNull]
        static readonly List<string> _copyFilePaths;

        readonly RunningScan RunningScan;

        public int? CodePage
        {
            get { return null; }
        }

        /// <summary>
        /// If a required file is missing, AddCopyFile throws here. That surfaces as a
        /// TypeInitializationException and leaves the type unusable.
        /// </summary>
        static ScannerStep()
        {
            _copyFilePaths = new List<string>();
            AddCopyFile("QuabeNix.dll");
            AddCopyFile("ZALVOTOInventoryScanner.exe");
            AddCopyFile("QuabeNix.Library.dll");
            AddCopyFile("QuabeNix.Product.dll");
            AddCopyFile("ZALVOTOInventoryScanner.exe.config");
            AddCopyFile("QuabeNix.ZALVOTOInventory.Target.dll");
            AddCopyFile("QuabeNix.ZALVOTOInventory.dll");
            AddCopyFile("System.Collections.Immutable.dll");
            AddCopyFile("SharpRaven.dll");
            AddCopyFile("System.ValueTuple.dll");

            // Only this file is optional. The SQLite libraries are required in non-debug builds
            // and left out in debug builds.
            AddCopyFileIfExists("Newtonsoft.Json.dll");
            if (AppInfo.IsDebug == false)
            {
                AddCopyFile("SQLite3-32.dll");
                AddCopyFile("SQLite3-64.dll");
            }
        }

        public ScannerStep(RunningScan runningScan)
        {
            RunningScan = runningScan;
        }

        public Error Error { get; private set; }

        INestingStep IStep.NestedStepContainer { get; set; }

        public bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog)
        {
            reasonForFailure = outputLog = "";

            return true;
        }

        IEnumerable<ICondition> IStep.Conditions
        {
            get
            {
                yield return new DotNetIsInstalledCondition();
            }
        }

        public string GetCommandText(ITargetInfo e)
        {
            return "ZALVOTOInventoryScanner.exe";
        }

        public StepErrorMode ErrorMode
        {
            get { return default(StepErrorMode); }
            set { throw new NotSupportedException(); }
        }

        public bool IsEnabled
        {
            get { return true; }
        }

        public void PrepareCopy(IFileCopy target)
        {
            _copyFilePaths.ForEach(item => target.AddFileToExec(item));

            // The start database is copied under the fixed name scanner.db, which is the name
            // Verify later reads back from the exec path.
            target.AddFileToExec(RunningScan.ComputerScan.StartDatabaseFilePath, "scanner.db", false, false);
        }

        public RunAsUser? RunAs
        {
            get { return null; }
        }

        public string Title
        {
            get { return string.Empty; }
        }

        public void Verify(IRunner runner, IStepStatus output)
        {
            RunningScan.DisableFileSystemWatcher();

            // These three return codes throw NoStepsException outside the try. So, unlike every
            // other failure, they reach the caller instead of being stored in Error.
            if (output.ReturnCode.IsOneOf(unchecked((int)0xE0434F4D), unchecked((int)0x80131700), unchecked((int)0xC0000135)))
            {
                throw new NoStepsException { Data = { ["Output"] = output.Output } };
            }

            try
            {
                if (output.ReturnCode != 0)
                {
                    throw new ScannerFailedException(output.ReturnCode.AsInt());
                }

                // If the output is non-empty and parses to a non-empty error, that error is stored
                // and Verify ends without copying results.
                if (output.Output.IsNotEmpty())
                {
                    var error = Error.Create(output.Output);
                    if (error.IsNotEmpty)
                    {
                        Error = error;
                        return;
                    }
                }

                var scanResultsFileOnTarget = new FileInfo(Path.Combine(runner.ExecPath, "scanner.db"));

                // Retry copying 10 times
                for (var retry = 10; retry > 0;)
                {
                    // The filter decrements retry on each failure. Failures 1 to 9 leave 9 down to
                    // 1, sleep one second and loop. The tenth leaves 0, fails the filter and is
                    // wrapped below. That gives at most ten attempts and nine seconds of waiting.
                    try
                    {
                        scanResultsFileOnTarget.CopyTo(RunningScan.ComputerScan.FinishedDatabaseFilePath, true);
                        break;
                    }
                    catch (Exception) when (--retry > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("Unable to copy scan results file from target", e)
                        {
                            Data =
                            {
                                ["scanResultsFileOnTarget"] = scanResultsFileOnTarget,
                                ["FinishedDatabaseFilePath"] = RunningScan.ComputerScan.FinishedDatabaseFilePath
                            }
                        };
                    }
                }

                if (RunningScan.ComputerScan.FinishedDatabaseFilePath.SafeFileExists() == false)
                {
                    throw new FileNotFoundException("Cannot find scan results file", RunningScan.ComputerScan.FinishedDatabaseFilePath);
                }
            }
            catch (Exception e)
            {
                // Every exception raised in the try, including the ones thrown on purpose above,
                // becomes the step's Error rather than escaping.
                Error = Error.Create(e);
            }
        }

        public bool IgnoreOutput
        {
            get { return true; }
        }

        static void AddCopyFileIfExists(string fileName)
        {
            // Existence is checked by joining the directory and name directly, while AddCopyFile
            // then searches the directory using the name as a pattern.
            var path = AppInfo.Executing.AssemblyDirectory + "\\" + fileName;
            if (File.Exists(path))
            {
                AddCopyFile(fileName);
            }
        }

        static void AddCopyFile(string fileName)
        {
            try
            {
                var path = "";
                var folder = AppInfo.Executing.AssemblyDirectory;
                if (Directory.Exists(folder))
                {
                    path = Directory.GetFiles(folder, fileName).FirstOrDefault();
                }

                // A missing folder leaves path as the empty string, so a missing folder and a
                // missing file both throw the same FileNotFoundException.
                if (path.IsEmpty())
                {
                    throw new FileNotFoundException("Scanner file not found", fileName);
                }

                _copyFilePaths.Add(path);
            }
            catch (Exception e)
            {
                // The file name is attached to the exception, and the plain throw keeps the
                // original stack.
                e.Data["FileName"] = fileName;
                throw;
            }
        }
    }
}
