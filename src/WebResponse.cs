using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Net;

namespace HTTP
{
	/// <summary>
	/// Reads an HttpWebResponse that must be assigned through Value before any other member is
	/// used.
	/// </summary>
	public class WebResponse : IDisposable
	{
		/// <summary>
		/// Function to add an event handler when trying to get a response stream
		/// </summary>
		public event EventHandler Stream;

		/// <summary>
		/// This is checked between chunks of GetAsyncStream. Setting it stops the copy, leaves a
		/// partial file and suppresses the Stream event.
		/// </summary>
		public bool CancelStream = false;
		/// <summary>
		/// Grows by up to 8192 per chunk. For example, 20000 bytes arrive as 8192, 8192 and 3616.
		/// </summary>
		public long DownloadedBytes = 0;
		private Encoding encoding = null;
		
		private HttpWebResponse res = null;

		public string AsyncString = "";

		/// <summary>
		/// A string containing info about errors of the last GetAsyncString or GetAsyncStream, empty when it succeeded
		/// </summary>
		public string ErrorMessage = "";
		private string file = "";

		private object[] eventObject;

		public WebResponse() : this(Encoding.UTF8.CodePage)
			{ }

		public WebResponse(int CodePage) 
			{ 
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				encoding = Encoding.GetEncoding(CodePage);

				// Handlers of Stream receive this array as the sender, with null EventArgs.
				this.eventObject = new object[] {this, "Stream"};
			}

		/// <summary>
		/// The HTTP Response that has been obtained.
		/// </summary>
		public HttpWebResponse Value { get { return this.res; } set { this.res = value; } } 

		/// <summary>
		/// Returns a response stream. 
		/// </summary>
		public System.IO.Stream GetStream()
			{
				return this.res.GetResponseStream();
			}


		/// <summary>
		/// Get string from response, set the FilePath so the data can be saved there.
		/// </summary>
		/// <param name="File"></param>
		public void GetAsyncStream(string File)
			{
				this.file = File;
				Thread t = new Thread(new ThreadStart(this.StartThreadGetStream));
				t.Start();
			}


		private void StartThreadGetStream()
			{
				System.IO.Stream sRead = null;
				FileStream fs = null;
				this.ErrorMessage = "";

				try
				{
					sRead = this.res.GetResponseStream();
				
					// Delete does not throw when the file is missing.
					File.Delete(file);

					fs = new FileStream(this.file, FileMode.Create, FileAccess.ReadWrite);
			
					byte[] buf = new byte[8192];
					int n = sRead.Read(buf, 0, buf.Length);
		
					// The flag is reset here, so a cancel set before the thread starts is ignored.
					CancelStream = false;
					DownloadedBytes = 0;

					while ((n > 0) && (CancelStream == false))
					{
			
						fs.Write(buf,0,n);
						DownloadedBytes += n;
						n = sRead.Read(buf, 0, buf.Length);
					}

					fs.Seek(0, SeekOrigin.Begin);

					fs.Close();
				} 
				catch (Exception ex)
				{
					this.ErrorMessage = ex.Message;
				}
				finally
				{
					// Closing a stream a second time is allowed.
					if (fs != null) fs.Close();
					if (sRead != null) sRead.Close();
				}

				try
				{
					// The event fires after both success and failure, so handlers must check
					// ErrorMessage.
					if (this.Stream != null)
						if (CancelStream == false) this.Stream(this.eventObject, null);
				}
				catch {}
			}
		
		/// <summary>
		/// Gets the response data as a string. Speed depends on the length of the response.
		/// </summary>
		public string GetString()
			{
				Stream resStream = res.GetResponseStream();
				// The decoding uses the constructor's code page, not the response charset. A byte
				// order mark in the data takes precedence.
				StreamReader sr = new StreamReader(resStream, encoding);

				return sr.ReadToEnd();
			}


		/// <summary>
		/// Gets the response string asynchronously. When the function gets the string or fails, fires the Stream event. The string response is saved in the AsyncString variable, an error in ErrorMessage
		/// </summary>
		public void GetAsyncString()
			{
				Thread t = new Thread(new ThreadStart(this.StartThreadGetString));
				t.Start();
			}

		private void StartThreadGetString()
			{
				this.ErrorMessage = "";

				try 
				{
					this.AsyncString = this.GetString();
				}
				catch (Exception ex)
				{
					// An empty AsyncString together with a non-empty ErrorMessage means the read
					// failed.
					this.AsyncString = "";
					this.ErrorMessage = ex.Message;
				}

				try
				{
					if (this.Stream != null)
						if (CancelStream == false) this.Stream(this.eventObject, null);
				}
				catch {}
			}


	
		/// <summary>
		/// The content length of the response
		/// </summary>
		public long ContentLength { get { return this.res.ContentLength; }}

		/// <summary>
		/// The content type of the response
		/// </summary>
		public string ContentType { get { return this.res.ContentType; } }

		/// <summary>
		/// The predefined headers sent back by the server
		/// </summary>
		public string Headers {get { return this.res.Headers.ToString(); }}

		/// <summary>
		/// Explicitly closes the response object and gracefully terminates the connection with the server.
		/// </summary>
		public void Close()
			{
				if (this.res != null)
				{
					this.res.Close();
				}
			}


		public void Dispose( )
			{
				// A running download stops at its next chunk and does not raise Stream.
				this.CancelStream = true;

				if (this.res != null)
				{
					this.res.Close();
				}
			}
	}
}
