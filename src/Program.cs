/*
 * Starts the service: the port comes from the first argument or defaults to 8080, requests go to a
 * PhotoSyncRequestDelegate built with the active receive folder's path, and scheduler.Start blocks
 * while requests are served.
 */
using System;
using System.Net;
using Kayak;
using PhotoSyncService.PhotoSyncServiceSettings;

namespace PhotoSyncService {
	public class Program {
		class SchedulerDelegate : ISchedulerDelegate {
			public void OnException(IScheduler scheduler, Exception e) {
				Console.Error.WriteLine(e);
			}

			public void OnStop(IScheduler scheduler) {
			}
		}

		public static void Main(string[] args) {
			int port = args.Length > 0 ? int.Parse(args[0]) : 8080;

			IScheduler scheduler = KayakScheduler.Factory.Create(new SchedulerDelegate());
			IServer server = KayakServer.Factory.CreateHttp(new PhotoSyncRequestDelegate(PhotoSyncProperties.Instance.receiveFolders().getActiveFolder().path), scheduler);

			using (server.Listen(new IPEndPoint(IPAddress.Any, port))) {
				Console.WriteLine("Listening on all addresses, port " + port);
				scheduler.Start();
			}
		}
	}
}
