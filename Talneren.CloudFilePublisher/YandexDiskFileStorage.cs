/*
 * Talks to the Yandex Disk REST API, where resources are addressed by disk path and the access
 * token is sent as the Authorization header exactly as stored. Upload is a two-step exchange: a
 * GET returns an href, and the bytes are PUT to it. Download likewise fetches an href first and
 * then reads from it. Publishing marks a path public, then reads public_url back in a second
 * request. Only the path-based members of IFileStorage are served; the rest throw
 * NotSupportedException.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;


namespace Talneren.CloudFilePublisher
{
	public class YandexDiskFileStorage : IFileStorage
	{
		private readonly string _accessToken;
		
		private readonly JsonSerializer _serializer;
		public YandexDiskFileStorage(string accessToken)
		{
			_accessToken = accessToken;
			
			_serializer = new JsonSerializer();
		}


		/// <summary>
		/// Creates one folder level, so its parent must already exist. A 409 Conflict, meaning the
		/// folder exists, is ignored, and other HTTP errors are rethrown as Exception. A
		/// WebException that carries no HTTP response is ignored as well.
		/// </summary>
		public void CreateFolder(string folderName)
		{
			var action = "https://cloud-api.yandex.net/v1/disk/resources?path=" + Uri.EscapeDataString(folderName);
			var folderRequest = CreateRequest(action, "PUT");
			try
			{
				folderRequest.GetResponse().Close();
			}
			catch (WebException ex)
			{
				if (ex.Response is HttpWebResponse)
				{
					using (var errorResponse = (HttpWebResponse)ex.Response)
					if (errorResponse.StatusCode != HttpStatusCode.Conflict)
						throw new Exception(ex.Message);
				}
			}
		}

		public UploadResult UploadFile(string schemaName, string parentEntityName, string fileName, byte[] byteArray)
		{
			// The parent level is created first, because CreateFolder makes only one level per
			// call.
			CreateFolder(schemaName);
			CreateFolder(schemaName + "/" + parentEntityName);
			// The upload goes to fileName as given, so the folders above hold the file only when
			// fileName starts with that path.
			var action = "https://cloud-api.yandex.net/v1/disk/resources/upload?path=" + Uri.EscapeDataString(fileName) + "&fields=href&overwrite=true";
			var request = CreateRequest(action, "GET");

			using (Stream responseStream = request.GetResponse().GetResponseStream())
			using (StreamReader sr = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(sr))
			{
				var result = _serializer.Deserialize<UploadUrl>(reader);


				// An empty href returns null. A missing href is null, passes this check, and then
				// fails inside CreateRequest.
				if (result.href != "")
				{

					var uploadFileRequest = CreateRequest(result.href, "PUT");
					WriteToRequest(byteArray, uploadFileRequest);
					using (var fileResponse = uploadFileRequest.GetResponse().GetResponseStream())
					{
						// Runs only after the PUT response arrives, so the properties are patched
						// on a file that already exists.
						RenameFile(fileName);
						return new UploadResult { PathToFile = fileName };
					}

				}
			}

			return null;
		}


		/// <summary>
		/// Returns null when the publish response contains "error" or when public_url is empty.
		/// </summary>
		public string PublishFile(string path)
		{
			var action = "https://cloud-api.yandex.net/v1/disk/resources/publish?path=" + Uri.EscapeDataString(path);
			var publishFileRequest = CreateRequest(action, "PUT");
			using (Stream responseStream = publishFileRequest.GetResponse().GetResponseStream())
			using (StreamReader sr = new StreamReader(responseStream))
			{
				var result = sr.ReadToEnd();
				// A response body with an "error" member makes the method return null without
				// asking for the URL.
				if (!result.Contains("\"error\""))
				{
					action = "https://cloud-api.yandex.net/v1/disk/resources?path=" + Uri.EscapeDataString(path) + "&fields=public_url";
					var getUrlRequest = CreateRequest(action, "GET");

					using (Stream urlResponseStream = getUrlRequest.GetResponse().GetResponseStream())
					using (StreamReader srUrl = new StreamReader(urlResponseStream))
					using (JsonReader reader = new JsonTextReader(srUrl))
					{
						var publicUrl = _serializer.Deserialize<PublicUrl>(reader);

						if (publicUrl.public_url != "")
							return publicUrl.public_url;

					}
				}
			}

			return null;
		}

		/// <summary>
		/// Sends a PATCH that sets the custom property name to "1" on the resource at filePath; the
		/// resource's path is unchanged.
		/// </summary>
		public void RenameFile(string filePath)
		{
			var action = "https://cloud-api.yandex.net/v1/disk/resources?path=" + Uri.EscapeDataString(filePath);
			var request = CreateRequest(action, "PATCH");
			request.ContentType = "application/json";
			WriteToRequest(System.Text.Encoding.UTF8.GetBytes("{\"custom_properties\":{\"name\":\"1\"}}"), request);
			request.GetResponse().Close();
		}

		public byte[] DownloadFileFromStorage(string path)
		{
			
			var action = "https://cloud-api.yandex.net/v1/disk/resources/download?path=" + Uri.EscapeDataString(path) + "&fields=href";
			var request = CreateRequest(action, "GET");

			using (Stream responseStream = request.GetResponse().GetResponseStream())
			using (StreamReader sr = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(sr))
			{
				var result = _serializer.Deserialize<UploadUrl>(reader);
				WebClient client = new WebClient();
				// The token is also sent to the download href.
				client.Headers["Authorization"] = _accessToken;
				return client.DownloadData(result.href);
			}
		}

		/// <summary>
		/// Queries the Microsoft Graph sharedWithMe list with this class's Authorization header. It
		/// returns the drive id of the first item whose remote file id matches; First throws
		/// InvalidOperationException if none does.
		/// </summary>
		public string GetSharedFileDriveId(string fileId)
		{
			var request = CreateRequest("https://graph.microsoft.com/v1.0/me/drive/sharedWithMe", "GET");
			request.ContentType = "application/json";

			using (Stream responseStream = request.GetResponse().GetResponseStream())
			using (StreamReader sr = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(sr))
			{
				GetSharedFilesResultDto result = _serializer.Deserialize<GetSharedFilesResultDto>(reader);
				SharedFileDto sharedFile = result.Items.First(f => f.RemoteFile.Id == fileId);
				return sharedFile.RemoteFile.Drive.Id;
			}
		}

		private HttpWebRequest CreateRequest(string action, string method)
		{
			var request = (HttpWebRequest)WebRequest.Create(action);
			request.Method = method;
			// No scheme prefix is added, so _accessToken must already be in the exact form the
			// service expects.
			request.Headers["Authorization"] = _accessToken;
			return request;
		}

		/// <summary>
		/// Overrides ContentLength to the array length and must run before GetResponse; closing the
		/// stream completes the body.
		/// </summary>
		private static void WriteToRequest(byte[] byteArray, HttpWebRequest request)
		{
			request.ContentLength = byteArray.Length;

			var dataStream = request.GetRequestStream();
			dataStream.Write(byteArray, 0, byteArray.Length);
			dataStream.Close();
		}

		/// <summary>
		/// The versioned, id-based and unversioned upload members from here on are not served by
		/// this class.
		/// </summary>
		public string UploadExternalFile(string fileName, byte[] byteArray, int size, string entitySchemaName, string parentEntityName, int versionNumber)
		{
			throw new NotSupportedException();
		}

		public void DeleteExternalFile(string fileName, string filePath, bool isVersion = false, int number = 0)
		{
			throw new NotSupportedException();
		}

		void IFileStorage.GetExternalFile(string fileName, int fileNumber, string filePath, BinaryWriter binaryWriter)
		{
			throw new NotSupportedException();
		}

		public void IsFileLockedInStorage(string fileName, int version, string path)
		{
			throw new NotSupportedException();
		}

		public byte[] GetExternalFileBytes(string fileName, string path, int version)
		{
			throw new NotSupportedException();
		}

		public void DeleteExternalFolder(string folder)
		{
			throw new NotSupportedException();
		}

		public string PublishFile(string storageId, string fileId)
		{
			throw new NotSupportedException();
		}

		public void RenameFile(string storageId, string fileId, string fileName)
		{
			throw new NotSupportedException();
		}

		public byte[] DownloadFileFromPersonalStorage(string fileId)
		{
			throw new NotSupportedException();
		}

		public byte[] DownloadFileFromSharedStorage(string fileId)
		{
			throw new NotSupportedException();
		}

		public byte[] DownloadFileFromStorage(string storageId, string fileId)
		{
			throw new NotSupportedException();
		}

		public UploadResult UploadFile(string fileName, byte[] byteArray)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The lowercase href matches the JSON member that both the upload and download endpoints
		/// return.
		/// </summary>
		public class UploadUrl
		{
			public string href { get; set; }
		}
		public class PublicUrl
		{
			/// <summary>
			/// The snake_case name matches the member requested through fields=public_url.
			/// </summary>
			public string public_url { get; set; }
		}

	}
}
