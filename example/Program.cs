/*
 * Fetches the URL given as the first argument and prints its status code and content type. It then
 * prints the body as text or, when a second argument names a file, saves the body there
 * asynchronously and reports the byte count or the error.
 */
using System;
using System.Threading;

namespace HTTP.Example
{
	/// <summary>
	/// Fetches a URL with HTTP.DLL and prints the response, or saves its body to a file
	/// </summary>
	class Program
	{
		static void Main(string[] args)
			{
				if (args.Length == 0)
				{
					Console.WriteLine("Usage: example URL [file]");
					return;
				}

				try
				{
					WebRequest req = new WebRequest(args[0]);
					WebResponse res = new WebResponse();
					res.Value = req.GetResponse();

					Console.WriteLine("Response code: " + req.ResponseCode);
					Console.WriteLine("Content type: " + res.ContentType);

					if (args.Length > 1)
					{
						ManualResetEvent done = new ManualResetEvent(false);
						// Stream is raised when the download ends, on success or failure; an empty
						// ErrorMessage tells which.
						res.Stream += (sender, e) => done.Set();
						res.GetAsyncStream(args[1]);
						if (done.WaitOne(60000))
							Console.WriteLine(res.ErrorMessage == "" ? "Downloaded bytes: " + res.DownloadedBytes : res.ErrorMessage);
						else
							Console.WriteLine("Download failed");
					}
					else
						Console.WriteLine(res.GetString());

					res.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
	}
}
