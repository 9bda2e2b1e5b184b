// Stand-in for the results database server that Tools > Database upload talks to, which can't be
// had here. A small HTTP server on this machine's loopback address that knows its users from its
// command line. Its experiment service, <address>/services/experiment (any address path before
// it), takes HTTP Basic credentials and answers a request without them, or with wrong ones, with a
// 401 challenge. A POST of a multipart form (as WebClient.UploadFile sends it) stores each file of
// the form in the folder of the user; a GET lists the files stored for the user.
//
// DatabaseServer.exe <port> <folder> <name>:<password> ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace DatabaseServer
{
	public static class Program
	{
		private const string service = "/services/experiment";

		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: DatabaseServer.exe <port> <folder> <name>:<password> ...");
				return 1;
			}
			string port = args[0];
			string folder = Path.GetFullPath(args[1]);
			Dictionary<string, string> users = new Dictionary<string, string>();
			for (int i = 2; i < args.Length; i++)
			{
				int colon = args[i].IndexOf(':');
				users[args[i].Substring(0, colon)] = args[i].Substring(colon + 1);
			}
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:" + port + "/db, storing in " + folder);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Handle(context.Request, context.Response, folder, users);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		private static void Handle(HttpListenerRequest request, HttpListenerResponse response, string folder, Dictionary<string, string> users)
		{
			byte[] body;
			using (MemoryStream stream = new MemoryStream())
			{
				request.InputStream.CopyTo(stream);
				body = stream.ToArray();
			}
			if (!request.Url.AbsolutePath.TrimEnd('/').EndsWith(service))
			{
				response.StatusCode = 404;
				return;
			}
			string user = GetUser(request.Headers["Authorization"], users);
			if (user == null)
			{
				response.StatusCode = 401;
				response.AddHeader("WWW-Authenticate", "Basic realm=\"database\"");
				Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + ": 401");
				return;
			}
			string userFolder = Path.Combine(folder, user);
			Directory.CreateDirectory(userFolder);
			StringBuilder answer = new StringBuilder();
			if (request.HttpMethod == "POST")
			{
				foreach (KeyValuePair<string, byte[]> file in ReadFiles(body, request.ContentType))
				{
					File.WriteAllBytes(Path.Combine(userFolder, file.Key), file.Value);
					answer.AppendLine(file.Key);
					Console.WriteLine(user + ": stored " + file.Key + " (" + file.Value.Length + " bytes)");
				}
			}
			else if (request.HttpMethod == "GET")
			{
				foreach (string file in Directory.GetFiles(userFolder))
				{
					answer.AppendLine(Path.GetFileName(file));
				}
			}
			else
			{
				response.StatusCode = 405;
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
			response.ContentType = "text/plain; charset=utf-8";
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The name of the user whose name and password the Basic authorization header holds, or
		/// null where there is none or they don't match.
		/// </summary>
		private static string GetUser(string authorization, Dictionary<string, string> users)
		{
			if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			string pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
			int colon = pair.IndexOf(':');
			if (colon < 0)
			{
				return null;
			}
			string name = pair.Substring(0, colon);
			return users.TryGetValue(name, out string password) && password == pair.Substring(colon + 1) ? name : null;
		}

		/// <summary>
		/// The files of a multipart/form-data body: the file name of each part that has one (without
		/// any folder) and the part's bytes.
		/// </summary>
		private static List<KeyValuePair<string, byte[]>> ReadFiles(byte[] body, string contentType)
		{
			List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
			int b = contentType == null ? -1 : contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
			if (b < 0)
			{
				return files;
			}
			byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(b + 9).Trim('"'));
			// A line break before the body lets the first delimiter be found as the others are.
			byte[] data = new byte[body.Length + 2];
			data[0] = (byte) '\r';
			data[1] = (byte) '\n';
			Array.Copy(body, 0, data, 2, body.Length);
			int pos = IndexOf(data, delimiter, 0);
			while (pos >= 0)
			{
				int start = pos + delimiter.Length;
				if (start + 1 >= data.Length || (data[start] == '-' && data[start + 1] == '-'))
				{
					break;
				}
				int headerEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
				int next = headerEnd < 0 ? -1 : IndexOf(data, delimiter, headerEnd);
				if (next < 0)
				{
					break;
				}
				string headers = Encoding.UTF8.GetString(data, start, headerEnd - start);
				int f = headers.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
				if (f >= 0)
				{
					string name = headers.Substring(f + 10, headers.IndexOf('"', f + 10) - f - 10);
					byte[] content = new byte[next - headerEnd - 4];
					Array.Copy(data, headerEnd + 4, content, 0, content.Length);
					files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(name.Replace('\\', '/')), content));
				}
				pos = next;
			}
			return files;
		}

		/// <summary>
		/// The position of pattern in data at or after from; -1 where it is not found.
		/// </summary>
		private static int IndexOf(byte[] data, byte[] pattern, int from)
		{
			for (int i = from; i <= data.Length - pattern.Length; i++)
			{
				int k = 0;
				while (k < pattern.Length && data[i + k] == pattern[k])
				{
					k++;
				}
				if (k == pattern.Length)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
