/*
 * Works with a SharePoint site's REST API for versioned files kept under the site's Shared
 * Documents library, and with Microsoft Graph for drive items addressed by drive id and item id.
 * Every request carries the access token as a bearer Authorization header. Most names and paths
 * pass through ReplaceAllInvalidSymbols, and versioned names get a _v{n} suffix from
 * PrepareFileName. Uploads, reads and checkouts must therefore be given the same name, version and
 * path to reach the same file. UploadExternalFile first builds its folder chain through
 * CreateFolders, which probes each level with GetIsFoldersExist and creates it with CreateFolder.
 * Several methods rethrow failures as a plain Exception carrying only the message, so callers
 * cannot catch WebException from them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;


namespace Talneren.CloudFilePublisher
{
	public class SharePointFileStorage : IFileStorage
	{
		private readonly string _accessToken;
		private readonly string _siteUrl;
		/// <summary>
		/// Its AbsolutePath is the server-relative prefix in front of "Shared Documents" in every
		/// SharePoint URL.
		/// </summary>
		private readonly Uri _uri;
		/// <summary>
		/// Reads the Graph JSON responses in PublishFile and GetSharedFileDriveId.
		/// </summary>
		private readonly JsonSerializer _serializer;
		public SharePointFileStorage(string accessToken, string siteUrl, Uri uri)
		{
			_accessToken = accessToken;
			_siteUrl = siteUrl;
			_uri = uri;
			_serializer = new JsonSerializer();

		}
		/// <summary>
		/// The name and path are used exactly as given, with no sanitizing and no version suffix.
		/// filePath is joined directly to fileName, so it must end with "/", for example
		/// "Contact/Acme/doc.pdf/" followed by "doc_v1.pdf".
		/// </summary>
		public void DeleteExternalFile(string fileName, string filePath, bool isVersion = false, int number = 0)
		{

			var request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFileByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + "/" + filePath + fileName + "')");
			request.Method = "DELETE";
			request.Accept = "application/json";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);
			try
			{
				// The response body is read and discarded; success simply means GetResponse did
				// not throw.
				using (var response = request.GetResponse())
				{
					var receiveStream = response.GetResponseStream();
					var readStream = new StreamReader(receiveStream);
					var buffer = readStream.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// folder is relative to Shared Documents; SharePoint deletes it together with its
		/// contents.
		/// </summary>
		public void DeleteExternalFolder(string folder)
		{

			var request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + "/" + folder + "')");
			request.Method = "DELETE";
			request.Accept = "application/json";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);
			try
			{
				using (var response = request.GetResponse())
				{
					var receiveStream = response.GetResponseStream();
					var readStream = new StreamReader(receiveStream);
					var buffer = readStream.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		public byte[] GetExternalFileBytes(string fileName, string path, int version)
		{
			fileName = PrepareFileName(fileName, version);
			path = ReplaceAllInvalidSymbols(path, true);
			// path follows "Shared Documents" with no separator, so it must start with "/". For
			// example, fileName "a.txt" at version 2 is requested as "a_v2.txt".
			var restUrl = _siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + path + "')/Files('" + fileName + "')/$value";
			WebClient client = new WebClient();
			client.Headers["Authorization"] = "bearer " + _accessToken;
			return client.DownloadData(restUrl);
		}
		/// <summary>
		/// Removes every listed character. Path mode keeps "/", "\\" and the double quote so that
		/// folder separators survive: "Q&amp;A/Report#1" becomes "QA/Report1". Name mode strips the
		/// slashes as well.
		/// </summary>
		string ReplaceAllInvalidSymbols(string s, bool isPath)
		{
			string[] symbols =
			{
				"\"", "%", "#", "*", "<", ">", "?",  "|", "\\", "/", "&", "'"
			};
			string[] pathSymbols =
{
				"%", "#", "*", "<", ">", "?",  "|",  "&", "'"
			};
			foreach (var symbol in isPath ? pathSymbols : symbols)
			{
				if (s.Contains(symbol))
					s = s.Replace(symbol, "");
			}
			return s;
		}
		/// <summary>
		/// Inserts the version before the last dot. For example, "report.final.docx" at version 3
		/// becomes "report.final_v3.docx", "README" at version 1 becomes "README_v1", and ".env"
		/// becomes "_v1.env".
		/// </summary>
		string PrepareFileName(string fileName, int versionNumber)
		{
			fileName = ReplaceAllInvalidSymbols(fileName, false);
			var pos = fileName.LastIndexOf('.');
			return pos != -1 ? fileName.Substring(0, pos) + string.Format("_v{0}", versionNumber) + fileName.Substring(pos, fileName.Length - pos) : fileName + string.Format("_v{0}", versionNumber);
		}
		public void GetExternalFile(string fileName, int fileNumber, string filePath, BinaryWriter binaryWriter)
		{
			filePath = ReplaceAllInvalidSymbols(filePath, true);
			// This URL inserts "/" between the library and filePath, which GetExternalFileBytes
			// and IsFileLockedInStorage do not.
			var endPoint = _siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + "/" + filePath + "')/Files('" + PrepareFileName(fileName, fileNumber) + "')/$value";

			var request = (HttpWebRequest)WebRequest.Create(endPoint);
			request.Method = "GET";
			request.Accept = "application/json";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);

			try
			{
				using (var response = request.GetResponse())
				{
					
					// A readable base stream receives the body directly. Otherwise the body is
					// first buffered in a MemoryStream and written out as one array. Both paths
					// write to BaseStream itself rather than through the writer.
					if (binaryWriter.BaseStream.CanRead)
					{
						response.GetResponseStream().CopyTo(binaryWriter.BaseStream);
					}
					else
					{
						var memStream = new MemoryStream();
						response.GetResponseStream().CopyTo(memStream);
						binaryWriter.BaseStream.Write(memStream.ToArray(), 0, memStream.ToArray().Length);
					}
					
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}
		/// <summary>
		/// Stores the file at the library root under its sanitized name, with no version suffix,
		/// replacing any file of the same name.
		/// </summary>
		public void UploadLargeExternalFile(string fileName, byte[] byteArray, int size)
		{
			var endPoint = _siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + "')/Files/add(url='" + ReplaceAllInvalidSymbols(fileName, false) + "',overwrite=true)";

			var request = (HttpWebRequest)WebRequest.Create(endPoint);
			request.Method = "POST";
			// WriteToRequest later resets ContentLength to byteArray.Length, so that is the length
			// actually sent.
			request.ContentLength = size;
			request.Accept = "application/json";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);

			// The body must be fully written before GetResponse sends the request.
			WriteToRequest(byteArray, request);
			try
			{
				using (var response = request.GetResponse())
				{
					var receiveStream = response.GetResponseStream();
					var readStream = new StreamReader(receiveStream);
					var buffer = readStream.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// Sends a POST with an empty body; any failure is rethrown.
		/// </summary>
		private void CreateFolder(string requestString)
		{
			var request = (HttpWebRequest)WebRequest.Create(requestString);
			request.Method = "POST";
			request.ContentLength = 0;
			request.Accept = "application/json;odata=verbose";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);
			try
			{
				using (var response = request.GetResponse())
				{ }
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}
		/// <summary>
		/// Any WebException counts as "missing", including authorization or network errors, and the
		/// caller then tries CreateFolder.
		/// </summary>
		private bool GetIsFoldersExist(string path)
		{
			path = ReplaceAllInvalidSymbols(path, true);
			var request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + "/" + path + "')");
			request.Method = "POST";
			request.ContentLength = 0;
			request.Accept = "application/json";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);
			try
			{
				using (var response = request.GetResponse())
				{ }
			}
			catch (WebException)
			{
				return false;
			}
			return true;
		}
		private string CreateFolders(string entitySchemaName, string parentEntityName, string fileName)
		{
			List<string> folders =
			 new List<string>
			 {
				 ReplaceAllInvalidSymbols(entitySchemaName, true),
				 ReplaceAllInvalidSymbols(parentEntityName, true),
				 ReplaceAllInvalidSymbols(fileName, true)
			 };
			var path = "";

			// Only works for exactly three levels. The i > 1 branch prepends folders[0] once and
			// does not join every earlier level.
			for (int i = 0; i < folders.Count; i++)
			{
				// Trace for "Contact", "Acme", "doc.pdf": the three checked paths are "Contact",
				// then "Contact/Acme", then "Contact/Acme/doc.pdf". The last one is returned.
				path = folders[i];
				if (i > 0)
				{
					path = folders[i - 1] + "/" + path;
					if (i > 1)
						path = folders[0] + "/" + path;
				}
				if (!GetIsFoldersExist(path))
					CreateFolder(_siteUrl + "/_api/web/folders/AddUsingPath(DecodedUrl='" + _uri.AbsolutePath + "/" + "Shared Documents" + "/" + path + "')");
			}

			return path;
		}
		/// <summary>
		/// The file lands inside a folder named after the file itself, for example
		/// "Contact/Acme/doc.pdf/doc_v2.pdf". Because overwrite=false, uploading the same version
		/// twice makes SharePoint reject the request, and the error surfaces as an Exception.
		/// </summary>
		public string UploadExternalFile(string fileName, byte[] byteArray, int size, string entitySchemaName, string parentEntityName, int versionNumber)
		{

			var filePath = CreateFolders(entitySchemaName, parentEntityName, fileName);
			var newFileName = PrepareFileName(fileName, versionNumber);

			var request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + "/" + filePath + "')/Files/add(url='" + newFileName + "',overwrite=false)");
			request.Method = "POST";
			request.ContentLength = size;
			request.Accept = "application/json";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);

			WriteToRequest(byteArray, request);
			try
			{
				using (var response = request.GetResponse())
				{
					var receiveStream = response.GetResponseStream();
					var readStream = new StreamReader(receiveStream);
					var buffer = readStream.ReadToEnd();
					// linkingurl is matched by name against the response JSON; it comes back null
					// if the member is absent.
					return JsonConvert.DeserializeObject<FileUploadResponse>(buffer).linkingurl;

				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		public string PublishFile(string storageId, string fileId)
		{
			// Asks Graph for an anonymous edit link. Failures propagate as WebException, because
			// this method has no try block.
			var request = CreateRequest("https://graph.microsoft.com/v1.0/drives/" + storageId + "/items/" + fileId + "/createLink", "POST");
			request.ContentType = "application/json";
			WriteToRequest(System.Text.Encoding.ASCII.GetBytes("{\"type\": \"edit\",\"scope\": \"anonymous\"}"), request);
			using (Stream responseStream = request.GetResponse().GetResponseStream())
			using (StreamReader sr = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(sr))
			{
				return _serializer.Deserialize<LinkResponseDto>(reader).Link.WebUrl;
			}
		}

		/// <summary>
		/// Tests for a lock by checking the file out and immediately undoing the checkout. If the
		/// checkout is refused, GetResponse throws and the method exits by exception; otherwise it
		/// returns normally. path is placed between the library and the name, so it needs a leading
		/// and a trailing "/".
		/// </summary>
		public void IsFileLockedInStorage(string fileName, int version, string path)
		{
			fileName = PrepareFileName(fileName, version);
			path = ReplaceAllInvalidSymbols(path, true);
			var action = _siteUrl + "/_api/web/GetFileByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + path + fileName + "')/CheckOut()";

			var request = (HttpWebRequest)WebRequest.Create(action);
			request.Method = "POST";
			request.ContentLength = 0;
			request.Accept = "application/json;odata=verbose";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);
			request.GetResponse().Close();
			// This receives the already suffixed name and the sanitized path, so UnlockInStorage
			// must not prepare them again.
			UnlockInStorage(fileName, path);
		}

		/// <summary>
		/// Expects the final stored name with its version suffix, and a path with leading and
		/// trailing "/".
		/// </summary>
		public void UnlockInStorage(string fileName, string path)
		{

			var action = _siteUrl + "/_api/web/GetFileByServerRelativeUrl('" + _uri.AbsolutePath + "/" + "Shared Documents" + path + fileName + "')/UndoCheckOut()";

			var request = (HttpWebRequest)WebRequest.Create(action);
			request.Method = "POST";
			request.ContentLength = 0;
			request.Accept = "application/json;odata=verbose";
			request.Headers.Add("Authorization", "Bearer " + _accessToken);
			request.GetResponse().Close();
		}

		public void RenameFile(string storageId, string fileId, string fileName)
		{
			var action = "https://graph.microsoft.com/v1.0/drives/" + storageId + "/items/" + fileId;
			var request = CreateRequest(action, "PATCH");
			request.ContentType = "application/json; charset=UTF-8";
			// The name is spliced into the JSON text as is, so it must not contain characters that
			// need JSON escaping.
			WriteToRequest(System.Text.Encoding.UTF8.GetBytes("{\"name\": \"" + fileName + "\"}"), request);
			request.GetResponse().Close();
		}

		/// <summary>
		/// Reads from the signed-in user's own drive (/me/drive).
		/// </summary>
		public byte[] DownloadFileFromPersonalStorage(string fileId)
		{
			WebClient client = new WebClient();
			client.Headers["Authorization"] = "bearer " + _accessToken;
			return client.DownloadData("https://graph.microsoft.com/v1.0/me/drive/items/" + fileId + "/content");
		}
		/// <summary>
		/// Takes two requests: one to find the owning drive in the sharedWithMe list, then the
		/// download.
		/// </summary>
		public byte[] DownloadFileFromSharedStorage(string fileId)
		{
			string driveId = GetSharedFileDriveId(fileId);
			return DownloadFileFromStorage(driveId, fileId);
		}
		public byte[] DownloadFileFromStorage(string storageId, string fileId)
		{
			WebClient client = new WebClient();
			client.Headers["Authorization"] = "bearer " + _accessToken;
			return client.DownloadData("https://graph.microsoft.com/v1.0/drives/" + storageId + "/items/" + fileId + "/content");
		}

		public string GetSharedFileDriveId(string fileId)
		{
			var request = CreateRequest("https://graph.microsoft.com/v1.0/me/drive/sharedWithMe", "GET");
			request.ContentType = "application/json";

			using (Stream responseStream = request.GetResponse().GetResponseStream())
			using (StreamReader sr = new StreamReader(responseStream))
			using (JsonReader reader = new JsonTextReader(sr))
			{
				GetSharedFilesResultDto result = _serializer.Deserialize<GetSharedFilesResultDto>(reader);
				// First throws InvalidOperationException when no shared item has this id.
				SharedFileDto sharedFile = result.Items.First(f => f.RemoteFile.Id == fileId);
				return sharedFile.RemoteFile.Drive.Id;
			}
		}

		private HttpWebRequest CreateRequest(string action, string method)
		{
			var request = (HttpWebRequest)WebRequest.Create(action);
			request.Method = method;
			request.Headers["Authorization"] = "bearer " + _accessToken;
			return request;
		}

		/// <summary>
		/// Overrides any ContentLength set earlier. This must run before GetResponse; closing the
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
		/// The path-based and unversioned members from here on are not served by this class.
		/// </summary>
		public UploadResult UploadFile(string fileName, byte[] byteArray)
		{
			throw new NotSupportedException();
		}

		public void CreateInstance(string accessToken)
		{
			throw new NotSupportedException();
		}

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

		class FileUploadResponse
		{
			/// <summary>
			/// The lowercase name matches the JSON member of the upload response.
			/// </summary>
			public string linkingurl { get; set; }
		}
	}


	public class UploadResult
	{
		public string Id { get; set; }
		public string DriveId { get; set; }
		public string EditUrl { get; set; }
		/// <summary>
		/// PathToFile and Code default to "" so that unset values read as empty rather than null.
		/// </summary>
		public string PathToFile { get; set; } = "";
		public string Code { get; set; } = "";
	}
}
