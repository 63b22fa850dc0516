/*
 * Launches a container from the requested images and, at the same time, runs validation tests
 * against it, then reports whether the application came up. Option callbacks fill a
 * ValidationSettings object, which RunWithOutput checks before any container work starts.
 * RunAction resolves and downloads the images and decides between console and GUI checks from the
 * packages' startup files. It then runs the container and the tests as two tasks, bounded by the
 * launch plus bootstrap time, and stops the container if it is still running. ValidationTests,
 * ScreenshotRecorder and the stop loop share one cancellation token, and the finally block always
 * copies logs when asked and deletes the sandbox directory.
 */
using ManyConsole;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.Utility;
using Braretro.Cmd.WebStream;
using Braretro.Common.Authentication;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// A hidden "check" command built on StartBase; it reuses the base start path to run the
    /// container and adds timed validation around it.
    /// </summary>
    public class CheckCommand : StartBase
    {
        /// <summary>
        /// Poll interval for the stop loop, the main-window search and the window finders, and also
        /// the short grace wait after the first task finishes.
        /// </summary>
        private static readonly TimeSpan SleepTime = TimeSpan.FromSeconds(2);
        /// <summary>
        /// How long the start task may take to return after the container stop has been confirmed;
        /// running past it is only logged.
        /// </summary>
        private static readonly TimeSpan WaitForExitTime = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Filled by the option callbacks below; parse errors are kept inside it until Validate
        /// runs in RunWithOutput.
        /// </summary>
        private readonly ValidationSettings _settings = new ValidationSettings();
        private bool _includeWindowShots;
        /// <summary>
        /// Set after argument handling and parsed again in RunAction, so an invalid string is
        /// rejected before RunAction is reached.
        /// </summary>
        private string _imagesString;

        public CheckCommand()
            : base("check", Properties.Resources.Check_Command_Help, "", ImageFetchRule.AutoUpdate, Properties.Resources.Run_Command_AdditionalArguments)
        {
            // Util.GetTimeSpan's result is stored as a Return rather than thrown, so a malformed
            // duration only surfaces when Validate is called.
            HasOption("bootstrap-duration=", Properties.Resources.Check_Command_BootstrapDurationHelp, value => _settings.MaxBoostrapTime = Util.GetTimeSpan(value, "boostrap-duration"));
            HasOption("launch-duration=", Properties.Resources.Check_Command_LaunchDurationHelp, value => _settings.LaunchTime = Util.GetTimeSpan(value, "launch-duration"));

            // NOTE: we mark this as required to keep backwards compatibility with "-screenshot" command line flag
            HasOption("screenshot=", Properties.Resources.Check_Command_ScreenshotHelp, path => _settings.ScreenshotPath = path, true);
            // Writes the same setting as "screenshot=", so either spelling chooses where the PNG
            // files go.
            HasOption("screenshot-path=", Properties.Resources.Check_Command_ScreenshotHelp, path => _settings.ScreenshotPath = path);
            HasOption("log-path=", "Output path for diagnostic logs from the test session", path => _settings.LogPath = path);
            // Adds a second capture stream using WindowCapturer next to the whole-screen capture.
            HasOption("include-window-shots", "Record window shots in addition to screen shots of the application", v => _includeWindowShots = true);

            // ExitCode stays null unless this option is given, and a null value skips the
            // exit-code comparison after the tests pass.
            HasOption("exit-code=", Properties.Resources.Check_Command_ExitCodeHelp, value => _settings.ExitCode = Util.GetInteger(value, "exit-code"));
            HasOption("console-app", Properties.Resources.Check_Command_ConsoleAppHelp, value => _settings.ConsoleApp = true);
            HasOption("console-app-has-child-process", Properties.Resources.Check_Command_HasChildProcessHelp, value => _settings.ConsoleHasChildProcesses = true);
            // Sets the same flag as "console-app-has-child-process"; the flag is only read on the
            // console path.
            HasOption("has-child-process", Properties.Resources.Check_Command_HasChildProcessHelp, value => _settings.ConsoleHasChildProcesses = true, true);
            // On the GUI path this skips the main-window search and makes the screenshot step
            // capture hidden windows as well.
            HasOption("gui-app-no-window", "Ignore test for a gui app's main window", value => _settings.GuiAppNoWindow = true);

            // Passed to DownloadResolvedImagesList in RunAction, so images are downloaded with
            // streaming off.
            _enableStreaming = false;
            Hidden = true;
        }

        /// <summary>
        /// Runs after option parsing; a failure is returned as a console help error, and a null
        /// return lets the command go on to run.
        /// </summary>
        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);

            var imagesString = GetImagesString();
            if (imagesString.IsFailure)
            {
                return new ConsoleHelpError(imagesString.ErrorMsg);
            }

            _imagesString = imagesString.Value;

            return null;
        }

        /// <summary>
        /// Validating first means a bad duration, exit code or directory fails before any image is
        /// resolved or container started; Validate also turns both paths into full paths.
        /// </summary>
        public override Output.Result RunWithOutput(string [] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var validation = _settings.Validate();
            if (validation.IsFailure)
            {
                return validation.ToResult();
            }
            return base.RunWithOutput(remainingArguments, factory, lineOutput);
        }

        /// <summary>
        /// Resolves and downloads the images, picks the test mode, runs the container and the tests
        /// side by side, and combines the two outcomes into one result.
        /// </summary>
        protected override Output.Result RunAction(ApplicationFactory factory, LineOutput lineOutput)
        {
            PelvaZa.GlobalMutex.DebugOutput = true;

            var imagesResult = ImageList.ParseImages(_imagesString, true);
            if (imagesResult.IsFailure)
            {
                return imagesResult.ToResult();
            }

            // The meta's Id names the sandbox and log directories used later, including in the
            // finally block.
            var meta = CreateContainer(imagesResult.Value);
            var resolver = factory.GetImageResolver();
            var imagesToRunResult = resolver.ResolveImages(meta.InputImages(), _fetchRule);
            if (imagesToRunResult.IsFailure)
            {
                return imagesToRunResult.ToResult();
            }
            var firstImage = imagesToRunResult.Value.FirstOrDefault();
            // The name comes from the first resolved image's root and is null when nothing
            // resolved; GetScreenshotPrefix only uses it when the meta has no input images.
            meta.Name = firstImage != null ? ContainerName.NiceContainerName(firstImage.Source.Root) : null;

            // Temporary images from the app config are resolved with the same fetch rule and
            // downloaded, but they are not set as the container's images.
            var tempAppImagesResult = resolver.ResolveImages(_appConfig.TempImages, _fetchRule);
            if (tempAppImagesResult.IsFailure)
            {
                return tempAppImagesResult.ToResult();
            }
            meta.SetImages(imagesToRunResult.Value, null);
            // The union, with duplicates removed, is only used below to read each package's
            // startup files; the download call receives the two lists separately.
            var imagesToDownload = imagesToRunResult.Value.Concat(tempAppImagesResult.Value).Distinct().ToArray();

            factory.GetImageDownloader(Verbosity.Verbose).DownloadResolvedImagesList(imagesToRunResult.Value, tempAppImagesResult.Value, _enableStreaming);

            var names = new List<string>();
            foreach (var resolvedImage in imagesToDownload)
            {
                // One configuration is read per image hash; a package with no matching startup
                // files adds no names.
                var sourceConfig = ConfigurationLoader.GetNoThrow(SvmStorage.GetPath(resolvedImage.Hash));
                // A startup file counts when it is the default or has no tag; for example, an
                // entry named "app.exe" with a non-empty tag and Default false adds nothing.
                names.AddRange(sourceConfig.StartupFiles.Where(s => s.Default || String.IsNullOrEmpty(s.Tag)).Select(s => s.Name));
            }
            // A package with no default or untagged startup file, or one that starts cmd.exe, is
            // treated as a console app. A --console-app flag given on the command line also makes
            // it a console app.
            _settings.ConsoleApp = _settings.ConsoleApp || !names.Any() || names.Any(s => s.Equals(@"cmd.exe", StringComparison.OrdinalIgnoreCase));
            // This directory is deleted in the finally block whatever the outcome, after any log
            // copy.
            var sandboxDir = Paths.Current.GetContainerSandboxPath(meta.Id);

            try
            {
                // The token is cancelled only when the tests have not finished, which wakes every
                // WaitOne on it in the test and recorder code.
                using (var cts = new CancellationTokenSource())
                {
                    var test = new ValidationTests(_settings, sandboxDir, lineOutput, meta, cts.Token, _includeWindowShots);
                    // The start task returning is treated as the container having exited, which is
                    // why its completion ends the wait early.
                    var startTask = Task.Factory.StartNew(() => _RunContainer(meta, factory, lineOutput));
                    // Exceptions in the tests surface through checkTask.Result below; cancellation
                    // is turned into a failed result inside Run.
                    var checkTask = Task.Factory.StartNew(() => test.Run());

                    // Wait until either the tests complete, timeout, or we find that the container has started to shut
                    // down prematurely.
                    var waitTime = (TimeSpan)_settings.LaunchTime + (TimeSpan)_settings.MaxBoostrapTime;
                    // With default settings the limit is 20 s + 60 s = 80 s; WaitAny returns as
                    // soon as either task finishes or the limit passes, whichever comes first.
                    Task.WaitAny(new[] { startTask, checkTask }, waitTime);
                    // Whichever task is still pending gets up to SleepTime more: the checks if the
                    // container already exited, otherwise the container.
                    var task = startTask;
                    if (startTask.IsCompleted)
                    {
                        task = checkTask;
                    }
                    task.Wait(SleepTime);

                    // The container is still running here, either because the tests finished first
                    // or because the time ran out.
                    if (!startTask.IsCompleted)
                    {
                        // try to stop the container; we're done either when we receive confirmation the container stopped,
                        // or we think we did everything we could to stop the container
                        var stopResult = _StopContainerIfRunning(lineOutput, meta, sandboxDir, cts.Token);
                        // When no stop was confirmed the command returns without cancelling the
                        // token, so both tasks may still be running.
                        if (stopResult.IsFailure)
                        {
                            // if we've reached this point, we haven't been able to shutdown the container -
                            // killing our tasks just means leaking threads
                            return stopResult.ToResult();
                        }

                        // Wait longer here since we've already determined the test failed, because it was past its max boot / launch time.
                        // Wait for validation of result, but try to confirm the child container that was started
                        // has indeed been stopped. If not, emit a warning, but don't report the test as a failure.
                        if (!startTask.Wait(WaitForExitTime))
                        {
                            // A slow exit is only traced; the outcome is still decided by the
                            // checks below.
                            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Container {0} did not stop promptly", meta.PrintId(false));
                        }
                    }

                    // Cancelling wakes the waits in ValidationTests and ScreenshotRecorder;
                    // reading startTask.Result for the message waits for the start task to finish.
                    if (!checkTask.IsCompleted)
                    {
                        cts.Cancel();
                        return Cmd.Output.Result.Failed(Properties.Resources.Check_Command_TestsNotComplete2, meta.PrintId(false), startTask.Result.ErrorMessage);
                    }

                    // Only reached when the checks completed; a failed check is returned as is,
                    // ahead of any exit-code comparison.
                    var testResult = checkTask.Result;
                    if (testResult.IsFailure)
                    {
                        return testResult;
                    }

                    if (_settings.ExitCode != null)
                    {
                        // startTask.Result is available here because the start task has already
                        // finished at this point, so the read does not block.
                        var actual = startTask.Result.ExitCode;
                        var expected = _settings.ExitCode.Value;
                        // For example, --exit-code=0 with a container exit code of 1 fails with
                        // actual 1 and expected 0.
                        if (actual != expected)
                        {
                            return Cmd.Output.Result.Failed(Properties.Resources.Check_Command_UnexpectedExitCode2, actual, expected);
                        }
                    }

                    lineOutput.OutputLine(Properties.Resources.Check_Command_TestsCompletedSuccessfully);
                    return testResult;
                }
            }
            finally
            {
                // save off diagnostic logs - this should really only be done if the cmd runs with verbose logging
                if (!string.IsNullOrEmpty(_settings.LogPath))
                {
                    // Logs are copied only when a log path was given; Validate has already made it
                    // a full path to an existing directory.
                    var containerLogsPath = Paths.Current.GetLogsPath(meta.Id);
                    if (LongFile.DirectoryExists(containerLogsPath))
                    {
                        try
                        {
                            // Only the top level of the container's log directory is copied, under
                            // the same file names inside LogPath.
                            foreach (var file in LongFile.GetFiles(containerLogsPath, "*", SearchOption.TopDirectoryOnly))
                            {
                                var target = Path.Combine(_settings.LogPath, LongFile.GetFileName(file));
                                LongFile.CopyFile(file, target);
                            }
                        }
                        catch (Exception x)
                        {
                            // A failed copy is only traced as a warning and does not change the
                            // command's result.
                            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while copying log files from '{0}' to '{1}': {2}", containerLogsPath, _settings.LogPath, x);
                        }
                    }
                }

                // delete container directory
                LongFile.DeleteDirectory(sandboxDir, true);
            }
        }

        /// <summary>
        /// Runs on the start task; any exception becomes a failed Result so that the later reads of
        /// startTask.Result get a value instead of an AggregateException.
        /// </summary>
        private Braretro.Cmd.Output.Result _RunContainer(ContainerMeta meta, ApplicationFactory factory, LineOutput lineOutput)
        {
            try
            {
                var containerStorage = new ContainerStorage();
                return StartContainer(meta, containerStorage, factory, lineOutput, Enumerable.Empty<string>(), meta.Images(true), true, false);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to launch container {0}, error={1}", meta.PrintId(false), e.ToString());
                return Braretro.Cmd.Output.Result.Failed(Properties.Resources.Check_Command_ContainerLaunchFailed1, meta.PrintId(false));
            }
        }

        /// <summary>
        /// Tries up to 8 times to confirm the container is down; success means either a stop
        /// command was accepted and the sandbox was seen to stop, or the container no longer
        /// reports as running.
        /// </summary>
        private Return _StopContainerIfRunning(LineOutput lineOutput, ContainerMeta meta, string sandboxDir, CancellationToken cancelToken)
        {
            // max of 8 attempts (2 second sleep per attempt)
            const int maxAttempts = 8;
            var cmdClient = new CmdClient(meta.Id);
            // Retry SendStopCommand if container has not stopped
            for (var i = 0; i < maxAttempts; ++i)
            {
                // A stop command that is accepted but not followed by a confirmed stop falls
                // through to the sleep and is sent again on the next attempt.
                if (cmdClient.SendStopCommand())
                {
                    // Proceed to poll for container shutdown
                    var waitForStopResult = StopCommand.WaitUntilSandboxStops(lineOutput, new ContainerSpec(meta.Name, meta.Id, sandboxDir));
                    if (waitForStopResult)
                    {
                        // We know the container has stopped
                        return Return.Success();
                    }
                }
                else
                {
                    // A rejected stop command is taken as a stopped container only when IsRunning
                    // also reports false.
                    var isRunning = cmdClient.IsRunning();
                    if (!isRunning)
                    {
                        // Container not running. Nothing to stop. 
                        return Return.Success();
                    }
                }
                // The wait returns early without throwing if the token is cancelled, but RunAction
                // only cancels it after this method has returned.
                cancelToken.WaitHandle.WaitOne(SleepTime);
            }
            // Reached after 8 attempts; with each unconfirmed attempt followed by a 2 s sleep,
            // this takes at least 16 s plus the time spent in the stop waits.
            return Return.Failed(Properties.Resources.Stop_Command_IPCError, meta.PrintId(false));
        }

        /// <summary>
        /// Holds the option values; the Return wrappers keep parse failures until Validate, and the
        /// TimeSpan reads elsewhere are only sound after Validate succeeds.
        /// </summary>
        private class ValidationSettings
        {
            /// <summary>
            /// Read through casts to TimeSpan in RunAction and ValidationTests, which rely on the
            /// value not being a failure.
            /// </summary>
            public Return<TimeSpan> MaxBoostrapTime { get; set; }

            public Return<TimeSpan> LaunchTime { get; set; }

            /// <summary>
            /// Null means no exit-code check, which is why Validate tests for null before
            /// IsFailure.
            /// </summary>
            public Return<int> ExitCode { get; set; }

            public bool ConsoleApp { get; set; }

            public bool ConsoleHasChildProcesses { get; set; }

            public bool GuiAppNoWindow { get; set;}

            public string ScreenshotPath { get; set; }

            public string LogPath { get; set; }

            public ValidationSettings()
            {
                ConsoleApp = false;
                ConsoleHasChildProcesses = false;
                GuiAppNoWindow = false;
                // The current directory by default; Validate replaces it with a full path.
                ScreenshotPath = ".";
                ExitCode = null;
                // The defaults give a 60 s bootstrap limit and a 20 s launch time, for an 80 s
                // overall wait in RunAction.
                MaxBoostrapTime = TimeSpan.FromSeconds(60);
                LaunchTime = TimeSpan.FromSeconds(20);
            }

            /// <summary>
            /// Returns the first failure in a fixed order (bootstrap time, launch time, exit code,
            /// screenshot path, log path) and rewrites both paths to full paths when they resolve.
            /// </summary>
            public Return Validate()
            {
                if (MaxBoostrapTime.IsFailure)
                    return MaxBoostrapTime.AsFailed();
                if (LaunchTime.IsFailure)
                    return LaunchTime.AsFailed();
                if (ExitCode != null && ExitCode.IsFailure)
                    return ExitCode.AsFailed();
                var screenshotPathResult = Util.GetFullPathToExistingDirectory(ScreenshotPath, true);
                if (screenshotPathResult.IsFailure)
                    return screenshotPathResult.AsFailed();
                ScreenshotPath = screenshotPathResult.Value;
                // The log path is optional, so an empty value skips the directory check.
                if (!string.IsNullOrEmpty(LogPath))
                {
                    var logPathResult = Util.GetFullPathToExistingDirectory(LogPath, true);
                    if (logPathResult.IsFailure)
                        return logPathResult.AsFailed();
                    LogPath = logPathResult.Value;
                }
                return Return.Success();
            }
        }

        /// <summary>
        /// Runs on the check task; its stopwatch starts in Run, so the bootstrap limit is counted
        /// from when the tests start, not from when the container starts.
        /// </summary>
        private class ValidationTests
        {
            private readonly ValidationSettings _settings;
            private readonly string _sandboxDir;
            private readonly LineOutput _lineOutput;
            private readonly ContainerMeta _meta;
            private readonly CancellationToken _cancelToken;
            private readonly ProcessController _controller;
            private readonly Stopwatch _stopWatch;
            private bool _includeWindowShots;

            private TimeSpan LaunchTime
            {
                get
                {
                    return _settings.LaunchTime;
                }
            }


            private TimeSpan MaxBootstrapTime
            {
                get
                {
                    return _settings.MaxBoostrapTime;
                }
            }

            public ValidationTests(ValidationSettings settings, string sandboxDir, LineOutput lineOutput, ContainerMeta meta, CancellationToken cancelToken, bool includeWindowShots)
            {
                _settings = settings;
                _sandboxDir = sandboxDir;
                _lineOutput = lineOutput;
                _meta = meta;
                _cancelToken = cancelToken;
                _includeWindowShots = includeWindowShots;
                // The controller finds processes for this sandbox and shares the cancellation
                // token with the other waits.
                _controller = new ProcessController(sandboxDir, cancelToken, 2000);
                _stopWatch = new Stopwatch();
            }

            public Output.Result Run()
            {
                try
                {
                    _stopWatch.Restart();
                    // The mode was fixed in RunAction from the startup files and the console-app
                    // flag.
                    if (_settings.ConsoleApp)
                    {
                        return _ExecuteConsoleValidationChecks();
                    }
                    else
                    {
                        return _ExecuteGuiValidationChecks();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Do not emit error because it will be ignored upstream as the proxy container will have signaled completion
                    return Cmd.Output.Result.Failed(Properties.Resources.Check_Command_TestsCancelled);
                }
            }

            /// <summary>
            /// Waits LaunchTime, optionally checks for a child process, and then records for
            /// another LaunchTime, so a console check takes about 40 s with the defaults.
            /// </summary>
            private Output.Result _ExecuteConsoleValidationChecks()
            {
                // Allow time for the launched process to launch
                _cancelToken.WaitHandle.WaitOne(LaunchTime);
                // A cancel during the wait ends the checks here, and Run turns the exception into
                // a failed result.
                _cancelToken.ThrowIfCancellationRequested();

                // For console applications, we can only validate running process since we have no windows.
                if (_settings.ConsoleHasChildProcesses)
                {
                    var childProcessResult = _HasChildProcess();
                    if (childProcessResult.IsFailure)
                    {
                        return childProcessResult.ToResult();
                    }
                }

                // Console apps never capture hidden windows.
                var screenshotResult = _TakeScreenshots(false);
                if (screenshotResult.IsFailure)
                {
                    return screenshotResult;
                }

                return Cmd.Output.Result.Success();
            }

            /// <summary>
            /// Records for LaunchTime and then saves; leaving the recorder's using block frees
            /// every bitmap after the save.
            /// </summary>
            private Output.Result _TakeScreenshots(bool captureHiddenWindows)
            {
                using(_lineOutput.OutputMarquee(Properties.Resources.Check_Command_RecordingScreencast))
                {
                    using(var recorder = new ScreenshotRecorder(_sandboxDir, _cancelToken))
                    {
                        recorder.Run(LaunchTime, _includeWindowShots, captureHiddenWindows);
                        var save = recorder.Save(_settings.ScreenshotPath, GetScreenshotPrefix(_meta));
                        if (save.IsFailure)
                            return save.ToResult();
                    }
                }
                return Cmd.Output.Result.Success();
            }

            /// <summary>
            /// Any process whose name neither ends with ".svm" nor equals "cmd" counts; for
            /// example, "a.svm", "cmd" and "node" together succeed because of "node".
            /// </summary>
            private Return _HasChildProcess()
            {
                var hasChildProcess = false;
                foreach (var process in _controller.FindProcess(process => true))
                {
                    var name = process.ProcessName;
                    if (!name.EndsWith(@".svm") && name != @"cmd")
                    {
                        hasChildProcess = true;
                    }
                    // Each process handle is disposed, including those after a match, because the
                    // loop does not stop early.
                    process.Dispose();
                }
                if (hasChildProcess)
                {
                    return Return.Success();
                }
                // The failure message carries the launch time in seconds.
                return Return.Failed(Properties.Resources.Check_Command_NoChildProcesses1, LaunchTime.TotalSeconds);
            }

            /// <summary>
            /// The launch wait runs under a marquee, and the screenshot step comes after it has
            /// closed.
            /// </summary>
            private Output.Result _ExecuteGuiValidationChecks()
            {
                using(_lineOutput.OutputMarquee(Properties.Resources.Check_Command_WaitingForLaunch))
                {
                    if (_settings.GuiAppNoWindow)
                    {
                        // Waits out what is left of the bootstrap budget; for example, with 5 s
                        // elapsed and a 60 s limit, this waits 55 s.
                        _cancelToken.WaitHandle.WaitOne(MaxBootstrapTime - _stopWatch.Elapsed);
                        _cancelToken.ThrowIfCancellationRequested();

                        // Never going to find main window - skip this check
                    }
                    else
                    {
                        // NOTE: We cannot simply assert that a process is running inside the container
                        // In this class, we need to find the window explicitly to verify that the app is running.
                        // Look for main window
                        var waitResult = _WaitForMainWindow();
                        if (waitResult.IsFailure)
                        {
                            return waitResult.ToResult();
                        }
                    }
                }

                // Screenshot application window
                return _TakeScreenshots(_settings.GuiAppNoWindow);
            }

            /// <summary>
            /// Polls every SleepTime until the stopwatch reaches MaxBootstrapTime, which is about
            /// 30 polls with the defaults, and succeeds on the first poll that finds a main window.
            /// </summary>
            private Return _WaitForMainWindow()
            {
                // Search until timeout expires
                while (_stopWatch.Elapsed < MaxBootstrapTime)
                {
                    var mainWindows = _controller.FindProcess(ProcessController.HasMainWindow);
                    if (mainWindows.Any())
                    {
                        // We don't really need to do anything with the process we found so we can release the handle
                        foreach (var process in mainWindows)
                        {
                            // Only whether a window exists matters, so every handle found is
                            // released before returning.
                            process.Dispose();
                        }
                        return Return.Success();
                    }

                    _cancelToken.WaitHandle.WaitOne(SleepTime);
                    _cancelToken.ThrowIfCancellationRequested();
                }
                return Return.Failed(Properties.Resources.Check_Command_ApplicationWindowNotFound);
            }

            /// <summary>
            /// Uses the first input image's namespace and name joined by "_"; otherwise meta.Name
            /// with ':' and '.' replaced, so "foo:1.0" becomes "foo_1_0".
            /// </summary>
            private string GetScreenshotPrefix(ContainerMeta meta)
            {
                var image = meta.InputImages().FirstOrDefault();
                if (image != null)
                    return String.Format("{0}_{1}", image.Namespace, image.Name);

                return Regex.Replace(meta.Name, @"[:\.]", "_");
            }
        }

        /// <summary>
        /// Collects shots raised by one or two ScreenshotTaker instances, keeping the latest shot
        /// per host key, writes them as PNG files and frees their bitmaps on Dispose.
        /// </summary>
        private class ScreenshotRecorder : IDisposable
        {
            private readonly string _sandboxDir;
            private readonly CancellationToken _cancelToken;
            /// <summary>
            /// Writes take a lock because the screen taker and the window taker can both raise
            /// Snapped into this dictionary.
            /// </summary>
            private readonly Dictionary<ScreenshotHostKey, Screenshot> _screenshots = new Dictionary<ScreenshotHostKey, Screenshot>();

            public ScreenshotRecorder(string sandboxDir, CancellationToken cancelToken)
            {
                _sandboxDir = sandboxDir;
                _cancelToken = cancelToken;
            }


            /// <summary>
            /// Starts a screen taker, plus a window taker when asked, both sharing the filter and
            /// the handler, then blocks for the duration and stops them in the finally block even
            /// on cancel.
            /// </summary>
            public void Run(TimeSpan duration, bool includeWindowShots, bool captureHiddenWindows)
            {
                // Capturing hidden windows turns the filter off; otherwise invisible windows are
                // removed from the shots.
                var filter = new ScreenshotFilter(captureHiddenWindows
                    ? ScreenshotFilterFlags.None
                    : ScreenshotFilterFlags.RemoveInvisibleWindows);
                var screenTaker = new ScreenshotTaker(new WindowFinder(_sandboxDir, SleepTime, captureHiddenWindows), new ScreenCapturer(), filter);
                screenTaker.Snapped += OnScreenshotSnapped;
                screenTaker.Start();

                ScreenshotTaker windowTaker = null;
                if (includeWindowShots)
                {
                    windowTaker = new ScreenshotTaker(new WindowFinder(_sandboxDir, SleepTime, captureHiddenWindows), new WindowCapturer(), filter);
                    windowTaker.Snapped += OnScreenshotSnapped;
                    windowTaker.Start();
                }

                try
                {
                    // Returns early if the token is cancelled, and the throw then propagates to
                    // ValidationTests.Run after the takers are stopped.
                    _cancelToken.WaitHandle.WaitOne(duration);
                    _cancelToken.ThrowIfCancellationRequested();
                }
                finally
                {
                    screenTaker.Stop();

                    if (windowTaker != null)
                    {
                        windowTaker.Stop();
                    }
                }
            }

            /// <summary>
            /// Fails when nothing was recorded; otherwise it writes every non-fullscreen shot and
            /// then the first fullscreen shot when at least one exists.
            /// </summary>
            public Return Save(string directory, string filenamePrefix)
            {
                if (!_screenshots.Any())
                    return Return.Failed(Properties.Resources.Check_Command_NoScreenshotsRecorded);

                try
                {
                    // For example, 2 window shots and 3 fullscreen shots give 3 files, prefix-0 to
                    // prefix-2, with the fullscreen shot last.
                    var shotsList = _screenshots.Values.Where(s => !s.fullscreen).ToList();
                    if (shotsList.Count != _screenshots.Values.Count)
                    {
                        // Only put the first fullscreen window into the set if this test included other more specific windows
                        shotsList.Add(_screenshots.Values.Where(s => s.fullscreen).First());
                    }

                    // Output all accumulated APPLICATION screenshots
                    for (var i = 0; i < shotsList.Count; i++)
                        using (var outFile = File.OpenWrite(Path.Combine(directory, filenamePrefix + @"-" + i + @".png")))
                            shotsList[i].bmp.Save(outFile, ImageFormat.Png);

                    return Return.Success();
                }
                catch (UnauthorizedAccessException x)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Access issues while saving screenshots: {0}", x);
                    // Access-denied errors get their own message, while any other exception maps
                    // to the general save failure below.
                    return Return.Failed(Properties.Resources.Check_Command_ScreenshotSaveFailedAccessDenied);
                }
                catch (Exception x)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to save screenshots: {0}\n{1}", x.Message, x.StackTrace);
                    return Return.Failed(Properties.Resources.Check_Command_ScreenshotSaveFailed);
                }
            }

            /// <summary>
            /// A null list is ignored, and a shot with an existing host key replaces the earlier
            /// one, so each key keeps only its latest capture.
            /// </summary>
            private void OnScreenshotSnapped(object sender, SnappedEventArgs args)
            {
                if (args.Screenshots == null)
                    return;

                foreach (var shot in args.Screenshots)
                {
                    lock (_screenshots)
                    {
                        _screenshots[shot.hostKey] = shot;
                    }
                }
            }

            /// <summary>
            /// Frees the bitmap of every stored shot and empties the dictionary, so it must run
            /// after Save.
            /// </summary>
            public void Dispose()
            {
                foreach (var shot in _screenshots.Values)
                    shot.bmp.Dispose();
                _screenshots.Clear();
            }
        }
    }
}
