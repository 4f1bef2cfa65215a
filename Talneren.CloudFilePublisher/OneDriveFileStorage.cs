/*
 * Works with Microsoft Graph drive items over HTTP using a bearer token fixed at construction, so
 * it can upload, share, rename and download them. CreateRequest sets the method and token,
 * WriteToRequest sends the body before the response is read, and one shared serializer turns JSON
 * replies into the internal DTOs. Downloading a shared file first looks up its drive in
 * sharedWithMe. The remaining interface members throw NotSupportedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Talneren.CloudFilePublisher
{
	public class OneDriveFileStorage : IFileStorage
	{
		private readonly string _accessToken;
		private readonly JsonSerializer _serializer;

		public OneDriveFileStorage(string accessToken)
		{
			_accessToken = accessToken;
			_serializer = new JsonSerializer();
		}

		public UploadResult UploadFile(string fileName, byte[] byteArray)
		{
			// PUT with the raw bytes as body writes the content under the given name at the root
			// of the signed-in user's drive.
			var request = CreateRequest("https://graph.microsoft.com/v1.0/me/drive/root:/" + fileName + ":/content", "PUT");
			WriteToRequest(byteArray, request);

			using (var responseStream = request.GetResponse().GetResponseStream())
			using (var responseReader = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(responseReader))
			{
				var file = _serializer.Deserialize<FileDto>(reader);
				// The drive id comes from the item's parentReference, pairing the item id with the
				// drive that PublishFile and RenameFile take as storageId.
				return new UploadResult { Id = file.Id, DriveId = file.Drive.Id };
			}
		}

		public string PublishFile(string storageId, string fileId)
		{
			var request = CreateRequest("https://graph.microsoft.com/v1.0/drives/" + storageId + "/items/" + fileId + "/createLink", "POST");
			request.ContentType = "application/json";
			// Requests an edit link scoped to the organization; the fixed body is plain ASCII, so
			// ASCII encoding yields exactly its bytes.
			WriteToRequest(Encoding.ASCII.GetBytes("{\"type\": \"edit\",\"scope\": \"organization\"}"), request);

			using (var responseStream = request.GetResponse().GetResponseStream())
			using (var responseReader = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(responseReader))
			{
				return _serializer.Deserialize<LinkResponseDto>(reader).Link.WebUrl;
			}
		}

		public void RenameFile(string storageId, string fileId, string fileName)
		{
			var request = CreateRequest("https://graph.microsoft.com/v1.0/drives/" + storageId + "/items/" + fileId, "PATCH");
			request.ContentType = "application/json; charset=UTF-8";
			// JsonConvert.ToString quotes and escapes the name, so quotes or backslashes in it
			// still give valid JSON, encoded as UTF-8 to match the charset header.
			WriteToRequest(Encoding.UTF8.GetBytes("{\"name\": " + JsonConvert.ToString(fileName) + "}"), request);
			// Only success matters here; an error status surfaces as a WebException from
			// GetResponse, and closing releases the connection.
			request.GetResponse().Close();
		}

		public byte[] DownloadFileFromPersonalStorage(string fileId)
		{
			using (var webClient = new WebClient())
			{
				// WebClient bypasses CreateRequest, so the token header is set here by hand.
				webClient.Headers["Authorization"] = "bearer " + _accessToken;
				return webClient.DownloadData("https://graph.microsoft.com/v1.0/me/drive/items/" + fileId + "/content");
			}
		}

		public byte[] DownloadFileFromSharedStorage(string fileId)
		{
			var storageId = GetSharedFileDriveId(fileId);
			return DownloadFileFromStorage(storageId, fileId);
		}

		public byte[] DownloadFileFromStorage(string storageId, string fileId)
		{
			using (var webClient = new WebClient())
			{
				webClient.Headers["Authorization"] = "bearer " + _accessToken;
				return webClient.DownloadData("https://graph.microsoft.com/v1.0/drives/" + storageId + "/items/" + fileId + "/content");
			}
		}

		public string GetSharedFileDriveId(string fileId)
		{
			var request = CreateRequest("https://graph.microsoft.com/v1.0/me/drive/sharedWithMe", "GET");
			request.ContentType = "application/json";

			using (var responseStream = request.GetResponse().GetResponseStream())
			using (var responseReader = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(responseReader))
			{
				var response = _serializer.Deserialize<GetSharedFilesResultDto>(reader);
				// First throws InvalidOperationException when no entry's remote item has this id;
				// a match yields the drive owning the remote item, not the user's own drive.
				return response.Items.First(f => f.RemoteFile.Id == fileId).RemoteFile.Drive.Id;
			}
		}

		private HttpWebRequest CreateRequest(string action, string method)
		{
			var request = (HttpWebRequest)WebRequest.Create(action);
			request.Method = method;
			request.Headers["Authorization"] = "bearer " + _accessToken;
			return request;
		}

		private static void WriteToRequest(byte[] byteArray, HttpWebRequest request)
		{
			// ContentLength has to be set before GetRequestStream, and closing the stream ends the
			// body so GetResponse can follow.
			request.ContentLength = byteArray.Length;
			Stream dataStream = request.GetRequestStream();
			dataStream.Write(byteArray, 0, byteArray.Length);
			dataStream.Close();
		}

		#region Not supported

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

		/// <summary>
		/// Path-based overloads sit beside the id-based ones above and only throw.
		/// </summary>
		public string PublishFile(string path)
		{
			throw new NotSupportedException();
		}

		public void RenameFile(string filePath)
		{
			throw new NotSupportedException();
		}

		public byte[] DownloadFileFromStorage(string path)
		{
			throw new NotSupportedException();
		}

		public UploadResult UploadFile(string schemaName, string parentEntityName, string fileName, byte[] byteArray)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
