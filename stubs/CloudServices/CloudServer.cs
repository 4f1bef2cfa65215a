// Stand-in for the cloud services that the file storages call: the Graph drive API, the disk REST
// API and a site's REST API, served in memory by an HttpListener on a free loopback port. Starting
// it registers WebRequest prefixes for the services' fixed addresses, so that HttpWebRequest and
// WebClient send those requests here instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
	public partial class CloudServer
	{
		private static readonly object StartLock = new object();
		private static CloudServer _instance;
		private readonly HttpListener _listener = new HttpListener();
		private readonly Dictionary<string, (Blob Blob, bool NeedsAuthorization)> _files = new Dictionary<string, (Blob, bool)>();
		private readonly Dictionary<string, Action<byte[]>> _uploads = new Dictionary<string, Action<byte[]>>();

		/// <summary>
		/// Loopback address of the stand-in, such as http://127.0.0.1:40123.
		/// </summary>
		public string BaseUrl { get; }

		/// <summary>
		/// Starts the stand-in once per process and returns it.
		/// </summary>
		public static CloudServer Start()
		{
			lock (StartLock)
				return _instance ??= new CloudServer();
		}

		private CloudServer()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_listener.Prefixes.Add(BaseUrl + "/");
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			WebRequest.RegisterPrefix("https://graph.microsoft.com/", new Redirect(BaseUrl));
			WebRequest.RegisterPrefix("https://cloud-api.yandex.net/", new Redirect(BaseUrl));
		}

		private class Redirect : IWebRequestCreate
		{
			private readonly string _baseUrl;

			public Redirect(string baseUrl)
			{
				_baseUrl = baseUrl;
			}

			public WebRequest Create(Uri uri)
			{
				return WebRequest.Create(_baseUrl + uri.PathAndQuery);
			}
		}

		private class Blob
		{
			public byte[] Bytes { get; set; }
		}

		private void Serve()
		{
			while (true)
			{
				var context = _listener.GetContext();
				var response = context.Response;
				try
				{
					var request = context.Request;
					var body = new MemoryStream();
					request.InputStream.CopyTo(body);
					var (status, answer) = Handle(request, Uri.UnescapeDataString(request.Url.AbsolutePath), body.ToArray());
					var bytes = answer as byte[] ?? (answer == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
					response.StatusCode = status;
					response.ContentType = answer is byte[] ? "application/octet-stream" : "application/json";
					response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				catch (Exception ex)
				{
					response.StatusCode = 500;
					Console.Error.WriteLine(ex);
				}
				response.Close();
			}
		}

		private (int, object) Handle(HttpListenerRequest request, string path, byte[] body)
		{
			var authorization = request.Headers["Authorization"];
			if (request.HttpMethod == "PUT" && path.StartsWith("/uploads/") && _uploads.TryGetValue(path.Substring(9), out var upload))
			{
				upload(body);
				return (201, null);
			}
			if (request.HttpMethod == "GET" && path.StartsWith("/files/") && _files.TryGetValue(path.Substring(7), out var file))
				return file.NeedsAuthorization && authorization == null ? (401, null) : (200, file.Blob.Bytes);
			if (authorization == null)
				return (401, null);
			var user = authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7) : authorization;
			if (path.StartsWith("/v1.0/"))
				return Drive(request.HttpMethod, path, user, body);
			if (path.StartsWith("/v1/disk/"))
				return Disk(request.HttpMethod, path, request.Url.Query, user, body);
			if (path.StartsWith(SitePath + "/_api/web/"))
				return Site(request.HttpMethod, path.Substring(SitePath.Length + 10), user, body);
			return (404, null);
		}

		/// <summary>
		/// Gives out an address under /files/ that serves the blob's bytes.
		/// </summary>
		private string AddFileAddress(Blob blob, bool needsAuthorization)
		{
			var key = NewId();
			_files[key] = (blob, needsAuthorization);
			return BaseUrl + "/files/" + key;
		}

		private string AddUploadAddress(Action<byte[]> upload)
		{
			var key = NewId();
			_uploads[key] = upload;
			return BaseUrl + "/uploads/" + key;
		}

		private static string NewId()
		{
			return Guid.NewGuid().ToString("N");
		}

		private static JObject ParseJson(byte[] body)
		{
			return JObject.Parse(Encoding.UTF8.GetString(body));
		}
	}
}
