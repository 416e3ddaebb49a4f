/*
 * Hands a new Watcher to ServiceBase.Run, which blocks until the service stops.
 */
using System.ServiceProcess;

namespace RalreLia
{
	public class Program
	{
		/// <summary>
		/// 应用程序的主入口点
		/// </summary>
		static void Main()
		{
			ServiceBase.Run(new Watcher());
		}
	}
}
