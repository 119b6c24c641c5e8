/*
 * Runs adb.exe with a fixed argument string and returns its exit code, or -1 on a timeout or start
 * failure. Standard output and error are captured line by line through asynchronous events. The
 * executable is taken from an adb folder beside the application when adb.exe exists there, and
 * otherwise by bare name. logOutput decides whether captured lines go to the application Logger or
 * only to the log4net file.
 */
using BelraTix.Model;
using BelraTix.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BelraTix.Utils
{
    /**
     * Class for running adb command
     */
    class AdbAdapter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("AdbAdapter");

        protected bool logOutput;
        protected string arguments;

        public AdbAdapter(bool logOutput, string arguments)
        {
            this.logOutput = logOutput;
            this.arguments = arguments;
        }

        
        public int start()
        {
            ProcessStartInfo info;
            string adbPath = null;

            string testPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "adb");
            // A bare adb.exe is resolved through the Windows executable search when the bundled
            // copy is missing.
            if (testPath == null || testPath.Trim().Length == 0 || !File.Exists(Path.Combine(testPath, "adb.exe"))) {
                adbPath = "adb.exe";
            } else {
                adbPath = Path.Combine(testPath, "adb.exe");
            }

            info = new ProcessStartInfo(adbPath);
            info.Arguments = arguments;
            // Redirecting the streams requires UseShellExecute to be false; CreateNoWindow and
            // Hidden keep a console window from appearing.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = null;
            try {
                process = new Process();
                process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
                process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                process.StartInfo = info;
                process.Start();
                // Both reads must start after Start; reading stdout and stderr asynchronously
                // keeps adb from stalling on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Waits at most 10 seconds (1000 * 10 ms). On a timeout the process is killed, a
                // failing Kill is ignored, and -1 is returned.
                if (!process.WaitForExit(1000 * 10))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception) { }
                    process.Dispose();
                    Logger.logMessage(Logger.Severity.ERROR, Resources.usberror + " (adb.exe): " + Resources.timeout);
                    return -1;
                }
            }
            catch (Exception e)
            {
                Logger.logMessage(Logger.Severity.ERROR, Resources.usberror + " (adb.exe): " + e.Message);
                if (process != null)
                    process.Dispose();
                return -1;
            }

            // Reached only after WaitForExit returned true, so ExitCode is available here.
            int exitCode = process.ExitCode;
            process.Dispose();
            return exitCode;
        }

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // e.Data is null when the stream ends; nz makes it empty, and the length check then
            // drops it along with blank lines.
            string line = Ut.nz(e.Data).Trim();
            
            if (line.Length > 0)
            {
                if(logOutput) {
                    Logger.logMessage(Logger.Severity.MESSAGE, line);
                } else {
                    log.Info(line);
                }
            }
        }

        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Same filtering as the output handler, but lines are logged at error level.
            string line = Ut.nz(e.Data).Trim();
            if (line.Length > 0)
            {
                if(logOutput) {
                    Logger.logMessage(Logger.Severity.ERROR, e.Data);
                } else {
                    log.Error(line);
                }
            }
        }
    }
}
