using System.ServiceProcess;
using Mono.Options;
using System;

namespace EvveLor
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		private static void Main(string[] args)
		{
			// Enable other TLS versions
			System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
			Console.WriteLine("Enabled Protocols: " + System.Net.ServicePointManager.SecurityProtocol);
			// Run the service
			var debug = false;
			var options = new OptionSet
			{
				{ "d|debug", s => debug = s != null }
			};
			options.Parse(args);

			// With -d the service runs in this console instead of under the service control
			// manager.
			if (debug)
			{
				var service = new Service();
				service.Run(Environment.GetCommandLineArgs());
			}
			else
			{
				ServiceBase[] servicesToRun =
				{
					new Service()
				};
				ServiceBase.Run(servicesToRun);
			}
		}
	}
}
