// Stand-in for System.ServiceProcess.ServiceController (Windows' service control manager), off Windows
// only. A service is the file $WINDOWS_STANDIN/Win32_Service/<name>: State Running|Stopped, StartMode
// Auto|Manual|Disabled, and optional StartCommand/StopCommand lines that Start/Stop run with /bin/sh
// before they record the new State. Starting a Disabled service fails, as on Windows.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using WindowsStandIn;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get { return Enum.Parse<ServiceControllerStatus>(getValues()["State"].Replace(" ", "")); }
        }

        /// <summary>
        /// args is ignored, unlike the library, which passes it to the service; starting a running
        /// service also succeeds here, where Windows throws.
        /// </summary>
        public void Start(string[] args)
        {
            if (getValues()["StartMode"] == "Disabled")
            {
                throw new InvalidOperationException("Cannot start service " + serviceName + ": the service is disabled.");
            }
            control("StartCommand", ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stopping an already stopped service succeeds here, whereas the library throws
        /// InvalidOperationException.
        /// </summary>
        public void Stop()
        {
            control("StopCommand", ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("Time out has expired waiting for " + serviceName + " to be " + desiredStatus + ".");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private Dictionary<string, string> getValues()
        {
            Dictionary<string, string> values = StandInStore.Read("Win32_Service", serviceName);
            if (values == null)
            {
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
            }
            return values;
        }

        private void control(string commandKey, ServiceControllerStatus newStatus)
        {
            string command;
            if (getValues().TryGetValue(commandKey, out command))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh");
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(command);
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("Cannot control service " + serviceName + ": " + commandKey + " exited with " + process.ExitCode + ".");
                    }
                }
            }
            // State changes only after the command finishes, so Start and Stop block and
            // StartPending or StopPending never appear.
            StandInStore.Write("Win32_Service", serviceName, "State", newStatus.ToString());
        }
    }
}
