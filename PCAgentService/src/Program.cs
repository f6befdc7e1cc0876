/*
 * Checks the command line and runs the service. Without a first argument that starts with the
 * required prefix, Main returns and nothing runs. The second argument is passed to the child only
 * if it parses as an IP address; otherwise the child gets no arguments.
 */
using System;
using System.ServiceProcess;
using System.Net;

namespace PCAgentService
{
	static class Program
	{
		static void Main(string[] args)
		{
            string pName = string.Empty;
            string pArg = string.Empty;

            if (args.Length > 0 && args[0].StartsWith("DC Agent for"))
            {
                pName = args[0];
            }
            else
            {
                return;
            }

            IPAddress ip;
            if (args.Length > 1 && IPAddress.TryParse(args[1], out ip))
            {
                pArg = args[1];
            }

			ServiceBase[] ServicesToRun = new ServiceBase[] 
			{ 
				new Service(pName, pArg) 
			};
			ServiceBase.Run(ServicesToRun);
        }
	}
}
