/*
 * Runs a throwaway HttpListener on a free loopback port for the tests. The constructor starts a
 * background thread that accepts requests and hands each to the handler on the thread pool.
 * Dispose closes the listener, which ends that loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HTTP.Tests
{
	/// <summary>
	/// A real HTTP server on 127.0.0.1 that answers each request with the given handler
	/// </summary>
	class Server : IDisposable
	{
		public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
		private HttpListener listener = new HttpListener();

		public Server(Action<HttpListenerContext> handler)
			{
				this.listener.Prefixes.Add(this.Url);
				this.listener.Start();
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							HttpListenerContext c = this.listener.GetContext();
							// Closing the response after the handler ends the reply; a handler
							// that throws is ignored, so the server keeps running.
							ThreadPool.QueueUserWorkItem(x => { try { handler(c); c.Response.Close(); } catch {} });
						}
					}
					catch {}
				}) { IsBackground = true }.Start();
			}

		public static int FreePort()
			{
				TcpListener l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();
				int port = ((IPEndPoint)l.LocalEndpoint).Port;
				l.Stop();
				return port;
			}

		public static void Write(HttpListenerContext c, byte[] body)
			{
				// Setting the length first sends a Content-Length header rather than a chunked
				// body.
				c.Response.ContentLength64 = body.Length;
				c.Response.OutputStream.Write(body, 0, body.Length);
			}

		public static void Write(HttpListenerContext c, string body)
			{
				Write(c, Encoding.UTF8.GetBytes(body));
			}

		public void Dispose()
			{
				this.listener.Close();
			}
	}
}
