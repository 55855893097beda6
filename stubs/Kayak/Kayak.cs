// Stand-in for the Kayak HTTP library, which no registry here serves: only the members that
// PhotoSyncService calls, with System.Net.HttpListener doing the HTTP work. Requests are handled
// one at a time on the thread that called IScheduler.Start().
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Kayak.Http;

namespace Kayak {
	public interface IDataConsumer {
		bool OnData(ArraySegment<byte> data, Action continuation);
		void OnError(Exception error);
		void OnEnd();
	}

	public interface IDataProducer {
		IDisposable Connect(IDataConsumer channel);
	}

	public interface IScheduler {
		void Start();
	}

	public interface ISchedulerDelegate {
		void OnException(IScheduler scheduler, Exception e);
		void OnStop(IScheduler scheduler);
	}

	public interface IServer {
		IDisposable Listen(IPEndPoint endPoint);
	}

	public class KayakSchedulerFactory {
		public IScheduler Create(ISchedulerDelegate schedulerDelegate) {
			return new KayakScheduler(schedulerDelegate);
		}
	}

	public class KayakScheduler : IScheduler {
		public static readonly KayakSchedulerFactory Factory = new KayakSchedulerFactory();

		private ISchedulerDelegate schedulerDelegate;
		private BlockingCollection<Action> work = new BlockingCollection<Action>();

		internal KayakScheduler(ISchedulerDelegate schedulerDelegate) {
			this.schedulerDelegate = schedulerDelegate;
		}

		internal void post(Action action) {
			work.Add(action);
		}

		/// <summary>
		/// This loop never ends and never calls OnStop, because nothing here completes the queue or
		/// offers a Stop, while Kayak's scheduler has Stop to end its loop.
		/// </summary>
		public void Start() {
			foreach (Action action in work.GetConsumingEnumerable()) {
				try {
					action();
				}
				catch (Exception e) {
					schedulerDelegate.OnException(this, e);
				}
			}
		}
	}

	public class KayakServerFactory {
		public IServer CreateHttp(IHttpRequestDelegate requestDelegate, IScheduler scheduler) {
			return new KayakServer(requestDelegate, (KayakScheduler)scheduler);
		}
	}

	public class KayakServer : IServer {
		public static readonly KayakServerFactory Factory = new KayakServerFactory();

		private IHttpRequestDelegate requestDelegate;
		private KayakScheduler scheduler;

		internal KayakServer(IHttpRequestDelegate requestDelegate, KayakScheduler scheduler) {
			this.requestDelegate = requestDelegate;
			this.scheduler = scheduler;
		}

		public IDisposable Listen(IPEndPoint endPoint) {
			HttpListener listener = new HttpListener();
			string host = endPoint.Address.Equals(IPAddress.Any) ? "+" : endPoint.Address.ToString();
			listener.Prefixes.Add("http://" + host + ":" + endPoint.Port + "/");
			listener.Start();

			new Thread(() => {
				while (true) {
					HttpListenerContext context;
					try {
						context = listener.GetContext();
					}
					catch (Exception) {
						return;
					}
					scheduler.post(() => handle(context));
				}
			}) { IsBackground = true }.Start();

			return listener;
		}

		private void handle(HttpListenerContext context) {
			HttpListenerRequest request = context.Request;
			HttpRequestHead head = new HttpRequestHead() {
				Method = request.HttpMethod,
				Uri = request.RawUrl,
				Headers = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers[key])
			};

			requestDelegate.OnRequest(head, new StreamProducer(request.InputStream), new ResponseDelegate(context.Response));
		}

		class StreamProducer : IDataProducer {
			private Stream stream;

			public StreamProducer(Stream stream) {
				this.stream = stream;
			}

			public IDisposable Connect(IDataConsumer channel) {
				try {
					byte[] buffer = new byte[65536];
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
						// OnData gets a null continuation and its return value is ignored, so a
						// consumer cannot pause the read as Kayak's producers allow. The whole
						// body is pushed before Connect returns, and a fresh buffer follows each
						// chunk because the consumer may keep the segment.
						channel.OnData(new ArraySegment<byte>(buffer, 0, count), null);
						buffer = new byte[buffer.Length];
					}
				}
				catch (Exception e) {
					channel.OnError(e);
					return null;
				}

				channel.OnEnd();
				return null;
			}
		}

		class ResponseDelegate : IHttpResponseDelegate, IDataConsumer {
			private HttpListenerResponse response;

			public ResponseDelegate(HttpListenerResponse response) {
				this.response = response;
			}

			public void OnResponse(HttpResponseHead head, IDataProducer body) {
				string[] status = head.Status.Split(new char[] { ' ' }, 2);
				response.StatusCode = int.Parse(status[0]);
				if (status.Length > 1) response.StatusDescription = status[1];

				foreach (KeyValuePair<string, string> header in head.Headers) {
					if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) {
						response.ContentLength64 = long.Parse(header.Value);
					}
					else {
						response.Headers[header.Key] = header.Value;
					}
				}

				body.Connect(this);
			}

			public bool OnData(ArraySegment<byte> data, Action continuation) {
				response.OutputStream.Write(data.Array, data.Offset, data.Count);
				return false;
			}

			public void OnError(Exception error) {
				response.Abort();
			}

			public void OnEnd() {
				response.Close();
			}
		}
	}
}

namespace Kayak.Http {
	public class HttpRequestHead {
		public string Method { get; set; }
		public string Uri { get; set; }
		public IDictionary<string, string> Headers { get; set; }
	}

	public class HttpResponseHead {
		public string Status { get; set; }
		public IDictionary<string, string> Headers { get; set; }
	}

	public interface IHttpRequestDelegate {
		void OnRequest(HttpRequestHead request, IDataProducer requestBody, IHttpResponseDelegate response);
	}

	public interface IHttpResponseDelegate {
		void OnResponse(HttpResponseHead head, IDataProducer body);
	}
}
