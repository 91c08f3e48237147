/*
 * Hosts the backup service by handing one Service1 instance to the service control manager, which
 * then drives its start and stop.
 */
using System.ServiceProcess;
namespace DataBaseBakupServer
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new Service1() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
