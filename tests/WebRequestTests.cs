/*
 * Checks WebRequest against the local Server and a hand-written TCP proxy. The tests cover a plain
 * GET, failure codes, timeouts and refused connections, the asynchronous path and its
 * one-connection lock, basic authentication, POST bodies, and proxy routing with credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace HTTP.Tests
{
	public class WebRequestTests
	{
		[Fact]
		public void GetReturnsBodyCodeAndHeaders()
			{
				using (Server s = new Server(c => { c.Response.ContentType = "text/plain"; c.Response.AddHeader("X-Test", "yes"); Server.Write(c, "hello"); }))
				{
					WebRequest r = new WebRequest(s.Url);
					WebResponse w = new WebResponse();
					w.Value = r.GetResponse();
					Assert.Equal(200, r.ResponseCode);
					Assert.Equal("hello", w.GetString());
					Assert.Equal("text/plain", w.ContentType);
					Assert.Contains("X-Test: yes", w.Headers);
				}
			}

		[Fact]
		public void FailuresSetResponseCodeAndErrorMessage()
			{
				// Every path gets 404; /slow first sleeps 3000 ms, so a 300 ms TimeOut expires
				// long before the reply.
				using (Server s = new Server(c => { if (c.Request.Url.AbsolutePath == "/slow") Thread.Sleep(3000); c.Response.StatusCode = 404; }))
				{
					WebRequest r = new WebRequest(s.Url + "missing");
					Assert.StartsWith("Response code: 404", Assert.Throws<Exception>(() => r.GetResponse()).Message);
					Assert.Equal(404, r.ResponseCode);
					Assert.Equal("Not Found", r.ErrorMessage);

					r = new WebRequest(s.Url + "slow");
					r.TimeOut = 300;
					Assert.Throws<Exception>(() => r.GetResponse());
					Assert.Equal("Timeout", r.ErrorMessage);
				}
				// Once the Server is disposed, nothing listens on a freshly released port, so the
				// connection is refused; the test expects ResponseCode -1 and some error text.
				WebRequest closed = new WebRequest("http://127.0.0.1:" + Server.FreePort() + "/");
				Assert.Throws<Exception>(() => closed.GetResponse());
				Assert.Equal(-1, closed.ResponseCode);
				Assert.NotEqual("", closed.ErrorMessage);
			}

		[Fact]
		public void AsyncResponseFiresEventAndLocksObject()
			{
				ManualResetEvent received = new ManualResetEvent(false), release = new ManualResetEvent(false), fired = new ManualResetEvent(false);
				// The handler signals arrival and then holds the request open until released, so
				// the async call is still in flight when GetResponse is tried on the same object.
				using (Server s = new Server(c => { received.Set(); release.WaitOne(5000); }))
				{
					WebRequest r = new WebRequest(s.Url);
					r.Response += (sender, e) => fired.Set();
					r.GetAsyncResponse();
					Assert.True(received.WaitOne(5000));
					Assert.Equal("Cannot make more than one connection simultaneously with a single object.", Assert.Throws<Exception>(() => r.GetResponse()).Message);
					release.Set();
					Assert.True(fired.WaitOne(5000));
					Assert.Equal(HttpStatusCode.OK, r.AsyncResponse.StatusCode);
				}
			}

		[Fact]
		public void BasicAuthenticationAnswersChallenge()
			{
				string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass"));
				using (Server s = new Server(c =>
				{
					// Any request without the exact credentials gets a 401 challenge, so a final
					// 200 shows the client sent user:pass as Basic authorization.
					if (c.Request.Headers["Authorization"] != expected)
					{
						c.Response.StatusCode = 401;
						c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
					}
				}))
				{
					WebRequest r = new WebRequest(s.Url, "user", "pass");
					r.GetResponse();
					Assert.Equal(200, r.ResponseCode);
				}
			}

		[Fact]
		public void PostSendsBodyAndHeaders()
			{
				string seen = null;
				// The server flattens what it received into one space-separated line, such as POST
				// text/plain 4 value agent data.
				using (Server s = new Server(c => seen = c.Request.HttpMethod + " " + c.Request.ContentType + " " + c.Request.ContentLength64 + " " + c.Request.Headers["X-Name"] + " " + c.Request.UserAgent + " " + new StreamReader(c.Request.InputStream).ReadToEnd()))
				{
					WebRequest r = new WebRequest(s.Url);
					r.Method = "POST";
					r.ContentType = "text/plain";
					r.ContentLength = 4;
					r.AddHeader("X-Name", "value");
					r.UserAgent = "agent";
					r.GetStream().Write(Encoding.ASCII.GetBytes("data"), 0, 4);
					r.GetResponse();
					Assert.Equal("POST text/plain 4 value agent data", seen);
				}
			}

		/// <summary>
		/// A proxy on 127.0.0.1 that takes one connection an answer, keeps each request's head and replies with the answer
		/// </summary>
		static int Proxy(List<string> heads, params string[] answers)
			{
				TcpListener l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();
				new Thread(() =>
				{
					foreach (string answer in answers)
					{
						using (TcpClient c = l.AcceptTcpClient())
						{
							NetworkStream n = c.GetStream();
							string head = "";
							int b;
							// Reads the head byte by byte, mapping each byte straight to a char,
							// until the blank line that ends the headers or the end of the stream;
							// any body is left unread.
							while (!head.EndsWith("\r\n\r\n") && (b = n.ReadByte()) >= 0)
								head += (char)b;
							heads.Add(head);
							n.Write(Encoding.ASCII.GetBytes(answer));
						}
					}
					l.Stop();
				}) { IsBackground = true }.Start();
				// The listener is already started, so the port can be returned while the thread
				// still waits for its first client.
				return ((IPEndPoint)l.LocalEndpoint).Port;
			}

		[Fact]
		public void ProxyCarriesRequestAndCredentials()
			{
				// The process-wide default proxy is restored in finally, so proxy settings made
				// here do not reach other tests.
				IWebProxy saved = System.Net.WebRequest.DefaultWebProxy;
				try
				{
					string ok = "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
					List<string> heads = new List<string>();
					WebRequest r = new WebRequest("http://example.invalid/page");
					r.SetProxy("127.0.0.1", Proxy(heads, ok), true);
					r.GetResponse();
					// A request line with the absolute URL shows the request went through the
					// proxy; the .invalid host cannot be reached directly.
					Assert.StartsWith("GET http://example.invalid/page HTTP/1.1", heads[0]);

					heads.Clear();
					r = new WebRequest("http://example.invalid/secret");
					r.SetProxy2("127.0.0.1", Proxy(heads, "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"p\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", ok), true, "user", "pass");
					r.GetResponse();
					// The first answer is a 407 challenge, so heads[0] is the unauthenticated try
					// and heads[1] the retry that must carry Proxy-Authorization.
					Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass")), heads[1]);
				}
				finally
				{
					System.Net.WebRequest.DefaultWebProxy = saved;
				}
			}
	}
}
