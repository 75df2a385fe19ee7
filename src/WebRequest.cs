using System;
using System.Net;
using System.Text;
using System.IO;
using System.Threading;

namespace HTTP
{
	/// <summary>
	/// Wraps one HttpWebRequest for a single URL. The request is built once in the constructor, and
	/// the setters below change that same request, so they must be called before a response is
	/// requested.
	/// </summary>
	public class WebRequest : IDisposable
	{
		/// <summary>
		/// Function to add an event handler when trying to get the response
		/// </summary>
		public event EventHandler Response;

		private Encoding encoding = null;
		private HttpWebRequest req = null;
		private int responseCode = 0;
		private string errorMessage = "";
		private Stream streamRequested = null;
		

		private object[] eventObject;
		private bool locked = false;
		
		/// <summary>
		/// Creates a webrequest object to the specified URL
		/// </summary>
		/// <param name="URL"></param>
		public WebRequest(string URL) : this(URL, Encoding.UTF8.CodePage)
			{
			}

		/// <summary>
		/// Creates a webrequest object to the specified URL using the specified codepage for the returned string
		/// </summary>
		/// <param name="URL"></param>
		/// <param name="CodePage"></param>
		public WebRequest(string URL, int CodePage) 
			{ 
				// Registering the code-pages provider lets GetEncoding accept legacy code pages as
				// well as UTF-8. Without it, those code pages throw NotSupportedException on .NET
				// Core.
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				encoding = Encoding.GetEncoding(CodePage);

				// The cast only holds for http and https URLs. Other schemes produce a different
				// WebRequest type, and the constructor throws InvalidCastException.
				this.req = (HttpWebRequest)System.Net.WebRequest.Create(URL);

				// Timeout is in milliseconds, so 10000 is 10 seconds.
				this.req.Timeout = 10000;

				// Handlers of Response receive this array as the sender, not the WebRequest
				// itself. The EventArgs argument is always null.
				this.eventObject = new object[] {this, "Response"};
			}


		/// <summary>
		/// Creates a Webrequest with the specified URL and using Basic authentication with the specified credentials
		/// </summary>
		/// <param name="URL"></param>
		/// <param name="UserName"></param>
		/// <param name="Password"></param>
		public WebRequest(string URL, string UserName, string Password) : this(URL, Encoding.UTF8.CodePage)
			{
				// With PreAuthenticate, once the server has accepted the credentials, later
				// requests to the same URI send the Authorization header without waiting for a
				// challenge.
				this.req.PreAuthenticate = true; 
				req.Credentials = new NetworkCredential(UserName, Password);
			}


		/// <summary>
		/// The response number of the last connection
		/// </summary>
		public int ResponseCode { get {return this.responseCode; }}

		/// <summary>
		/// An string containing info about internal errors
		/// </summary>
		public string ErrorMessage {get { return errorMessage; }}


		/// <summary>
		/// A number function that returns the version of the HTTP.DLL library;
		/// </summary>
		public double DLLVersion { get {return 1.50; }}


		/// <summary>
		/// Timeout between last packet to fail conenction. Default is 10000 (10 seconds)
		/// </summary>
		public int TimeOut { get { return this.req.Timeout; } set {this.req.Timeout = value; }}

		/// <summary>
		/// Return the response object. If connection fails, then throws an exception with the related error
		/// </summary>
		/// <returns></returns>
		public HttpWebResponse GetResponse()
			{
				// The lock is only taken by the background thread of GetAsyncResponse. It does not
				// guard synchronous callers against each other.
				if (this.locked == true)
					throw new Exception("Cannot make more than one connection simultaneously with a single object.");

				HttpWebResponse resp = this.getResponse();
				
				// getResponse returns null on every failure. The exception text carries the status
				// code, or -1 when no HTTP status was received.
				if (resp == null) 
					throw new Exception("Response code: " + this.ResponseCode.ToString() + "\n" + ErrorMessage); 

				return resp;
			}

		/// <summary>
		/// Makes connection and fires Response event. Use variable AsyncResponse to get the response. 
		/// </summary>
		public void GetAsyncResponse()
			{
				if (this.locked == true)
					throw new Exception("Cannot make more than one connection simultaneously with a single object.");

				// Each call starts a new thread. The Response event is raised on that thread, not
				// on the caller's thread.
				Thread t = new Thread(new ThreadStart(this.StartThread));
				t.Start();
				
			}

		private void StartThread()
			{
				this.locked = true;
				// This is null when the request failed. ResponseCode and ErrorMessage then hold
				// the reason.
				this.AsyncResponse = this.getResponse();
				try
				{
					// Exceptions thrown by handlers are swallowed so that the lock below is always
					// released.
					if (this.Response != null)
						this.Response(this.eventObject, null);
				}
				catch {}
				this.locked = false;
				
			}

		private HttpWebResponse getResponse()
			{
				// The code stays -1 unless an HTTP status was actually received.
				this.responseCode = -1;
				this.errorMessage = "";
				
				HttpWebResponse resp = null;

				try{
					// The process-wide proxy is read on each request, so a later SetProxy call
					// applies to the next request.
					this.req.Proxy = GlobalProxySelection.Select;

					// A request body from GetStream must be closed before GetResponse so that it
					// is sent. Closing it here means callers need not close it themselves.
					if (this.streamRequested != null)
					{
						this.streamRequested.Close();
						this.streamRequested = null;
					}

					resp = (HttpWebResponse)this.req.GetResponse();
					this.responseCode = (int) resp.StatusCode;
				}
				catch (WebException ex)
				{				
					// Only ProtocolError carries a server response, such as a 404, with a real
					// status and description. Other statuses leave the code at -1 and the message
					// holding the enum name, for example "Timeout".
					if (ex.Status == WebExceptionStatus.ProtocolError)
					{
						this.responseCode = (int)((HttpWebResponse)ex.Response).StatusCode;
						this.errorMessage = ((HttpWebResponse)ex.Response).StatusDescription;
					}
					else 
						this.errorMessage = ex.Status.ToString();
				}
				catch (Exception ex)
				{
					this.errorMessage = "Internal error: " + ex.Message;
				}

				return resp;
			}


		/// <summary>
		/// Deprecated. Returns the request stream (when sending data). Not recommended for general proposal use.
		/// </summary>
		/// <returns></returns>
		public Stream GetStream()
			{
				// With buffering on, the body is held in memory and sent when the stream is
				// closed.
				this.req.AllowWriteStreamBuffering = true;
				

				// Set Method to POST or PUT first. GetRequestStream throws for GET and HEAD.
				this.streamRequested = this.req.GetRequestStream();

				return this.streamRequested;
			}


		/// <summary>
		/// The AsyncResponse will contain the object with the response of the connection only AFTER the Response event has be fired.
		/// </summary>
		public HttpWebResponse AsyncResponse = null;

		/// <summary>
		/// Sets up the Proxy server address to be used for connections
		/// </summary>
		/// <param name="Host">Server address</param>
		/// <param name="PortNumber">Port number of the proxy server</param>
		/// <param name="BypassOnLocal">true: relaxes use of proxy server in local addresses</param>
		public void SetProxy(string Host, int PortNumber, bool BypassOnLocal)
			{
				WebProxy p = new WebProxy(Host, PortNumber);
				p.BypassProxyOnLocal = BypassOnLocal;
				// This replaces the proxy for every request in the process, not only for this
				// object.
				GlobalProxySelection.Select = p;
			}


		/// <summary>
		/// Sets up the Proxy server address to be used for connections, specifying Username and Password for authentication
		/// </summary>
		/// <param name="Host">Server address</param>
		/// <param name="PortNumber">Port number of the proxy server</param>
		/// <param name="BypassOnLocal">true: relaxes use of proxy server in local addresses</param>
		/// <param name="Username"></param>
		/// <param name="Password"></param>
		public void SetProxy2(string Host, int PortNumber, bool BypassOnLocal, string Username, string Password)
			{
				WebProxy p = new WebProxy(Host, PortNumber);
				p.Credentials = new NetworkCredential(Username, Password);
				p.BypassProxyOnLocal = BypassOnLocal;
				GlobalProxySelection.Select = p;
			}


		/// <summary>
		/// Content length of data to be sent to server
		/// </summary>
		public long ContentLength {get { return this.req.ContentLength; } set { this.req.ContentLength = value; }}

		/// <summary>
		/// Type and encoding of the data to be sent to server
		/// </summary>
		public string ContentType { get { return this.req.ContentType; } set { this.req.ContentType = value; }}

		/// <summary>
		/// Type of request to be performed: GET, POST, HEAD, etc.
		/// </summary>
		public string Method { get { return this.req.Method; } set { this.req.Method = value; } }

		/// <summary>
		/// User agent string
		/// </summary>
		public string UserAgent {get { return this.req.UserAgent; } set { this.req.UserAgent = value; }}

		/// <summary>
		/// Predefined header string for the request
		/// </summary>
		public string Headers {get { return this.req.Headers.ToString(); }}

		/// <summary>
		/// Accept string
		/// </summary>
		public string Accept{get { return this.req.Accept; } set { this.req.Accept = value; }}

		/// <summary>
		/// Use a persistent connection
		/// </summary>
		public bool KeepAlive{get { return this.req.KeepAlive; } set { this.req.KeepAlive = value; }}


		/// <summary>
		/// Add a string to the headers
		/// </summary>
		public void AddHeader(string Name, string Value)
			{
				// Restricted headers such as Content-Type or User-Agent throw ArgumentException
				// here. Use the matching properties instead.
				this.req.Headers.Add(Name, Value);
			}


		/// <summary>
		/// Responses already handed out are not closed here; the caller owns them. After Dispose,
		/// members that use req throw NullReferenceException.
		/// </summary>
		public void Dispose( )
			{
				if (req != null)
				{
					if (this.streamRequested != null)
					{
						this.streamRequested.Close();
						this.streamRequested = null;
					}

					req = null;
				}

				Response = null;
			}
	}
}
