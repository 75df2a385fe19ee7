/*
 * Checks how WebResponse reads bodies: the asynchronous string and file downloads, which report
 * completion through the Stream event, the error path when the server drops the connection
 * mid-body, and decoding with an explicit code page.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace HTTP.Tests
{
	public class WebResponseTests
	{
		[Fact]
		public void GetAsyncStringFiresStream()
			{
				ManualResetEvent fired = new ManualResetEvent(false);
				using (Server s = new Server(c => Server.Write(c, "async body")))
				{
					WebResponse w = new WebResponse();
					w.Value = new WebRequest(s.Url).GetResponse();
					w.Stream += (sender, e) => fired.Set();
					w.GetAsyncString();
					Assert.True(fired.WaitOne(5000));
					Assert.Equal("async body", w.AsyncString);
				}
			}

		[Fact]
		public void GetAsyncStreamSavesWholeBody()
			{
				// This is 24676 bytes, three full 8192-byte blocks plus 100 more, with a fixed
				// seed so the content is repeatable.
				byte[] body = new byte[3 * 8192 + 100];
				new Random(1).NextBytes(body);
				string file = Path.GetTempFileName();
				ManualResetEvent fired = new ManualResetEvent(false);
				using (Server s = new Server(c => Server.Write(c, body)))
				{
					WebResponse w = new WebResponse();
					w.Value = new WebRequest(s.Url).GetResponse();
					w.Stream += (sender, e) => fired.Set();
					w.GetAsyncStream(file);
					Assert.True(fired.WaitOne(5000));
					Assert.Equal(body.Length, w.DownloadedBytes);
					Assert.Equal(body, File.ReadAllBytes(file));
				}
				File.Delete(file);
			}

		[Fact]
		public void DroppedDownloadFiresStreamWithErrorAndFreesFile()
			{
				string file = Path.GetTempFileName();
				ManualResetEvent fired = new ManualResetEvent(false);
				// The server announces 100000 bytes, sends 1000 and aborts, so the download must
				// end early with an error.
				using (Server s = new Server(c => { c.Response.ContentLength64 = 100000; c.Response.OutputStream.Write(new byte[1000], 0, 1000); c.Response.Abort(); }))
				{
					WebResponse w = new WebResponse();
					w.Value = new WebRequest(s.Url).GetResponse();
					w.Stream += (sender, e) => fired.Set();
					w.GetAsyncStream(file);
					Assert.True(fired.WaitOne(5000));
					Assert.NotEqual("", w.ErrorMessage);
					// Opening with FileShare.None fails while any other handle to the file is
					// open, so this proves the failed download closed it.
					new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();

					// Reset so the next wait sees only the event from the second download, which
					// reuses the same response object with a new Value.
					fired.Reset();
					w.Value = new WebRequest(s.Url).GetResponse();
					w.GetAsyncString();
					Assert.True(fired.WaitOne(5000));
					Assert.NotEqual("", w.ErrorMessage);
				}
				File.Delete(file);
			}

		[Fact]
		public void CodePageDecodesWindowsText()
			{
				// Under code page 1252 these bytes read as the asserted text, while as UTF-8 they
				// would be invalid.
				using (Server s = new Server(c => Server.Write(c, new byte[] { 0x63, 0x61, 0x66, 0xE9, 0x20, 0x80 })))
				{
					WebResponse w = new WebResponse(1252);
					w.Value = new WebRequest(s.Url, 1252).GetResponse();
					Assert.Equal("café €", w.GetString());
				}
			}
	}
}
