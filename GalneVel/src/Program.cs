/*
 * Entry point: runs one GalneVel instance as a Windows service, blocking until it stops.
 */
using System.ServiceProcess;

namespace GalneVel {
	static class Program {
		static void Main() {
			ServiceBase.Run(new GalneVel());
		}
	}
}
