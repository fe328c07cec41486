using System.ServiceProcess;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// The service that the service manager starts. It joins the UDP command channel and the
    /// online check-in.
    /// </summary>
    public class AgentService : ServiceBase
    {
        private const string SERVICE_NAME = "SmartClass Student Agent";

        private AgentCommunication _communication;

        public AgentService()
        {
            ServiceName = SERVICE_NAME;
        }

        protected override void OnStart(string[] args)
        {
            AgentLogger.Log("SERVICE START");

            _communication = new AgentCommunication();
            _communication.Start();

            OnlineCheckin.Start();
        }

        protected override void OnStop()
        {
            OnlineCheckin.Stop();

            if (_communication != null)
            {
                _communication.Stop();
            }

            AgentLogger.Log("SERVICE STOP");
        }
    }
}
