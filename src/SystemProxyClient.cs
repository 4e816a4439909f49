/*
 * Launches the proxy executable as a child process and passes it the port to connect back to, then
 * checks every 5 seconds whether it is still alive. When the process has exited, it closes the
 * socket and lets the base class decide whether to restart. StopRemoteProcess kills the process if
 * it is still running and releases it.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System;
using Velletra.Base.Core;
using Velletra.Base.Scheduler;

namespace Velletra.SystemProxy
{
    public class SystemProxyClient : SystemProxyClientCommon
    {
        private string exePath;
        private Process? process;

        private string logPath;
        
        private const bool HACK_PROXYDEBUGGING_ENABLED = false;

        public SystemProxyClient(string proxyExeFileName, IScheduler scheduler) : base(scheduler)
        {
            exePath = proxyExeFileName;
        }

        public void SetLogPath(string path)
        {
            logPath = path;
        }

        protected override void StartRemoteProcess(int listeningport)
        {
            // Cleared before each launch, so a process that dies before connecting back is treated
            // by DecideToReconnectOrNot as a permanent failure rather than restarted.
            everConnected = false;

            DebugOutput.Log("Initiating Proxy Process");
            var startInfo = new ProcessStartInfo(Path.GetFullPath(exePath));
            startInfo.CreateNoWindow = true;
            startInfo.ErrorDialog = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardOutput = false;
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath));
            // The listener's port comes first, then the log path in quotes when one was set. For
            // example, port 5000 with log path logs gives the arguments 5000 "logs".
            startInfo.Arguments = listeningport.ToString() + (!string.IsNullOrEmpty(logPath) ? $" \"{logPath}\"" : "");
            process = Process.Start(startInfo);
 
            // A process that has already exited right after starting is reported as failed at
            // once, with no restart attempt.
            if (process.HasExited)
            {
                // Indicates drastic failure.
                process.Dispose();
                process = null;
                OnProxyFailedEvent();
                return;
            }
            try
            {
                process.PriorityClass = ProcessPriorityClass.High;
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
                // It exited just after the check above, and RetestConnection finds it gone; or the
                // system refused high priority to a user who is not root, and it runs on at normal.
            }

            // Keep an eye on this process in case it starts failing.
            scheduler.InsertTask(5.0, () => RetestConnection());
        }

        /// <summary>
        /// Polls every 5 seconds while the process lives. On exit it drops the socket and hands off
        /// to DecideToReconnectOrNot, and the polling chain ends because process is then null.
        /// </summary>
        private void RetestConnection()
        {
            if (process == null)
                return;

            if (process.HasExited)
            {
                process.Dispose();
                process = null;
                ShutdownSocket();
                DecideToReconnectOrNot();
            }
            else
            {
                scheduler.InsertTask(5.0, () => RetestConnection());
            }
        }

        protected override bool IsRemoteProcessRunning()
        {
            return ProcessActive();
        }

        public bool ProcessActive()
        {
            return process != null && !process.HasExited;
        }

        /// <summary>
        /// Kill is attempted only on a running process. The process is disposed and cleared even if
        /// Kill throws.
        /// </summary>
        protected override void StopRemoteProcess()
        {
            try
            {
                if (process != null)
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                DebugOutput.Warning($"Failed to shut down communications process: {e}");
            }
            process?.Dispose();
            process = null;
        }
    }
}
