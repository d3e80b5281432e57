using System.ServiceProcess;
using BrilaVia;
using CALTETIASecService.Properties;

namespace CALTETIASecService
{
    /// <summary>
    /// The Windows service: hands the logging settings to Logger and runs the TCP command server.
    /// </summary>
    public class CaltetiaSecService : ServiceBase
    {
        private TcpCommandServer _commandServer;

        public CaltetiaSecService() { ServiceName = Constants.ServiceName; }

        protected override void OnStart(string[] args)
        {
            Logger.SetTracing(Settings.Default.IsTraceLogActive);
            Logger.IsDebugActive = Settings.Default.IsDebugLogActive;
            _commandServer = new TcpCommandServer();
        }

        protected override void OnStop() { _commandServer?.StopServer(); }

        private static void Main() { Run(new CaltetiaSecService()); }
    }
}
