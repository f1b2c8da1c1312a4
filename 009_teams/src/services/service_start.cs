using System.Linq;
using System.ServiceProcess;

namespace teams.services
{
    /// <summary>
    /// Windows service control for the ValmeLor service: custom control codes 128-255 go to its
    /// OnCustomCommand (144 ping, 178 reload filtering.json).
    /// </summary>
    class service_start
    {
        public static bool is_installed(string service_name)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == service_name);
        }

        public static bool issue_service_command(string service_name, int command)
        {
            using (ServiceController service = new ServiceController(service_name))
            {
                service.ExecuteCommand(command);
            }
            return true;
        }
    }
}
