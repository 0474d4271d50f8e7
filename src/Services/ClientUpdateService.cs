/*
 * Runs an external updater process, at most one at a time, and pauses the main execution loop
 * around it. StartClientUpdate claims a static running flag under a lock, pauses execution for the
 * update timeout, starts the process with redirected output, and hands it to a background task.
 * That task waits for the process to exit and for both output streams to close, logs what was
 * captured, and resumes execution only when all three waits succeed. The flag is cleared on a
 * start failure and when the waiting task ends, and execution is resumed directly on a start
 * failure.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace App.Services
{
    public class ClientUpdateService
    {
        private static readonly ILog _log = LogManager.GetLogger("ClientUpdate");
        private static readonly object _locker = new object();

        /// <summary>
        /// Read and written only under _locker, either directly or through IsRunning.
        /// </summary>
        private static bool _running = false;

        public static bool IsRunning
        {
            get
            {
                lock (_locker)
                {
                    return _running;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _running = value;
                }
            }
        }

        public static void StartClientUpdate(string deployFilePath)
        {
            if (string.IsNullOrEmpty(Program.Config.ClientUpdate?.ExePath))
            {
                throw new ApplicationException($"ClientUpdate.ExePath not configured");
            }
            // The check and the set happen under one lock, so two concurrent callers cannot both
            // pass it.
            lock (_locker)
            {
                if (_running)
                {
                    throw new ApplicationException($"Client update already running");
                }
                _running = true;
            }
            Process process = null;
            AutoResetEvent outputWaitHandle = null, errorWaitHandle = null;
            try
            {
                _log.Info($"Starting client update - deployFilePath: [{deployFilePath}]");
                // Called before launch with the update timeout in seconds, which defaults to 1800.
                MainExecService.PauseExecution(Program.Config.ClientUpdate.UpdateTimeoutSeconds);
                process = new Process();
                process.StartInfo.FileName = Program.Config.ClientUpdate.ExePath;
                if (!string.IsNullOrEmpty(deployFilePath))
                {
                    // ArgumentList passes the path as a single argument, so paths with spaces need
                    // no quoting.
                    process.StartInfo.ArgumentList.Add(deployFilePath);
                }
                // UseShellExecute must be false for stream redirection to work.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                outputWaitHandle = new AutoResetEvent(false);
                var output = new StringBuilder();
                process.OutputDataReceived += (sender, e) =>
                {
                    // The output stream has been closed i.e. the process has terminated
                    if (e.Data == null)
                    {
                        outputWaitHandle.Set();
                    }
                    else
                    {
                        output.AppendLine(e.Data);
                    }
                };
                errorWaitHandle = new AutoResetEvent(false);
                var error = new StringBuilder();
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        // Like the output handler, a null Data marks the end of the stream and
                        // signals the waiter.
                        errorWaitHandle.Set();
                    }
                    else
                    {
                        error.AppendLine(e.Data);
                    }
                };
                var started = process.Start();
                _log.Info($"Updater proc [{process.StartInfo.FileName} {deployFilePath}] started = {started}");
                // Task.Run lets the caller return right after start; the task then owns the
                // disposal of the process and both wait handles.
                Task.Run(() =>
                {
                    WaitForProcessExit(process, outputWaitHandle, output, errorWaitHandle, error);
                });
            }
            catch (Exception ex)
            {
                // Cleanup happens here only because on success the background task owns these
                // objects. Non-Application exceptions are rewrapped so callers only see
                // ApplicationException.
                _log.Error($"ClientUpdate error: {ex.Message}", (ex is ApplicationException ? null : ex));
                IsRunning = false;
                MainExecService.ResumeExecution();
                if (process != null)
                {
                    process.Dispose();
                }
                outputWaitHandle?.Dispose();
                errorWaitHandle?.Dispose();
                if (ex is ApplicationException)
                {
                    throw;
                }
                else
                {
                    throw new ApplicationException(ex.Message);
                }
            }
        }

        /// <summary>
        /// Reading begins here, after the handlers were attached in StartClientUpdate. Each wait
        /// gets the full timeout, which with the default is 1800 × 1000 = 1,800,000 ms, so in the
        /// worst case the total wait is up to three timeouts. The &amp;&amp; short-circuits, so an
        /// exit timeout skips the stream waits.
        /// </summary>
        private static void WaitForProcessExit(Process process, AutoResetEvent outputWaitHandle, StringBuilder output,
            AutoResetEvent errorWaitHandle, StringBuilder error)
        {
            try
            {
                using (process)
                {
                    using (outputWaitHandle)
                    {
                        using (errorWaitHandle)
                        {
                            process.BeginOutputReadLine();
                            process.BeginErrorReadLine();
                            var timeout = Program.Config.ClientUpdate.UpdateTimeoutSeconds * 1000;
                            if (process.WaitForExit(timeout) &&
                                outputWaitHandle.WaitOne(timeout) &&
                                errorWaitHandle.WaitOne(timeout))
                            {
                                _log.Debug($"Updater proc executed successfully with exit code: {process.ExitCode} STDOUT: [{output.ToString().Trim()}] STDERROR: [{error.ToString().Trim()}]");
                                MainExecService.ResumeExecution();
                            }
                            else
                            {
                                _log.Error($"Updater execution timed out [{timeout}] STDOUT: [{output.ToString().Trim()}] STDERROR: [{error.ToString().Trim()}]");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"ClientUpdate error: {ex.Message}", (ex is ApplicationException ? null : ex));
            }
            finally
            {
                // Runs on every path, including a timeout, so a later update can start.
                IsRunning = false;
            }
        }

        private static async Task TerminateApp(int delay)
        {
            // The delay is in milliseconds and the log shows whole seconds by integer division,
            // e.g. 5500 shows 5.
            _log.Info($"App will terminate in {delay / 1000} seconds...");
            await Task.Delay(delay);
            Environment.Exit(0);
        }
    }
}
