/*
 * Starts, stops, restarts and queries Windows services by name through System.ServiceProcess, for
 * callers that want a result value instead of an exception. Each method opens its own
 * ServiceController, which is disposed when the method returns, so no service state is shared
 * between calls; only the logger is shared. Start, stop and restart block until the service
 * reaches the target status or the timeout passes. Any failure, including a timeout, is logged and
 * turned into false, and a failed status query returns "Unknown".
 */
using Microsoft.Extensions.Logging;
using System;
using System.ServiceProcess;

namespace Watchdog.Common
{
    public class ServiceControl
    {
        /// <summary>
        /// Receives every error and progress message; nothing else is kept between calls.
        /// </summary>
        private readonly ILogger _logger;

        public ServiceControl(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns true only once the service reports Running within the timeout; a missing
        /// service, a refused start or a wait that times out throws inside the try and yields
        /// false.
        /// </summary>
        public bool StartService(string serviceName, int timeoutMilliseconds)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                _logger.LogInformation($"StartService(): Starting service {serviceName}.");
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                // WaitForStatus throws if the time runs out, so reaching the next line means the
                // service is running.
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"StartService(): Error starting service {serviceName}: {System.Environment.NewLine}{ex}");
                return false;
            }
        }

        /// <summary>
        /// The mirror of StartService: it returns true only once the service reports Stopped within
        /// the timeout, and false on any exception.
        /// </summary>
        public bool StopService(string serviceName, int timeoutMilliseconds)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                _logger.LogInformation($"StopService(): Stopping service {serviceName}.");
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"StopService(): Error stopping service {serviceName}: {System.Environment.NewLine}{ex}");
                return false;
            }
        }

        /// <summary>
        /// One timeout budget covers both the stop and the start, not each step separately.
        /// </summary>
        public bool RestartService(string serviceName, int timeoutMilliseconds)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                _logger.LogInformation($"RestartService(): Restarting service {serviceName}.");
                // TickCount is in milliseconds, so the elapsed stop time is the difference of two
                // readings.
                int startMillisec = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int stoppedMillisec = Environment.TickCount;
                // Whatever time the stop used comes off the budget: with 30000 ms given and a stop
                // that took 12000 ms, the start may wait 18000 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (stoppedMillisec - startMillisec));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"RestartService(): Error restarting service {serviceName}: {System.Environment.NewLine}{ex}");
                return false;
            }
        }

        public string ServiceStatus(string serviceName)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                // Returns the enum name as text, such as "Running", "Stopped" or "StartPending".
                return service.Status.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError($"ServiceStatus(): Error requesting service status for service {serviceName}: {System.Environment.NewLine}{ex}");
                return "Unknown";
            }
        }
    }
}
