using System;
using System.Net;
using System.Text;
using System.Threading;

namespace GalneVel {
	/// <summary>
	///     A small HTTP server for the live API: each request on the prefixes is answered with the text the
	///     responder method gives for it.
	/// </summary>
	public class WebServer {
		private readonly HttpListener listener = new HttpListener();
		private readonly Func<HttpListenerRequest, string> responderMethod;

		public WebServer(Func<HttpListenerRequest, string> method, params string[] prefixes) {
			foreach (string prefix in prefixes)
				listener.Prefixes.Add(prefix);
			responderMethod = method;
		}

		/// <summary>
		///     Starts listening and returns at once; requests are served on pool threads until Stop.
		/// </summary>
		public void Run() {
			listener.Start();
			ThreadPool.QueueUserWorkItem(o => {
				while (listener.IsListening) {
					HttpListenerContext context;
					try {
						context = listener.GetContext();
					} catch (Exception) {
						return; // stopped
					}
					ThreadPool.QueueUserWorkItem(c => {
						var ctx = (HttpListenerContext) c;
						try {
							byte[] buffer = Encoding.UTF8.GetBytes(responderMethod(ctx.Request) ?? "");
							ctx.Response.ContentLength64 = buffer.Length;
							ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
						} catch (Exception) {
						} finally {
							ctx.Response.OutputStream.Close();
						}
					}, context);
				}
			});
		}

		/// <summary>
		///     Stops listening and releases the prefixes, so a new server may take them.
		/// </summary>
		public void Stop() {
			listener.Stop();
		}

		public bool isRunning() {
			return listener.IsListening;
		}
	}
}
