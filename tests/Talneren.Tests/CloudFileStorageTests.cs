/*
 * Exercises the OneDrive and Yandex Disk storage classes against a CloudServer. xUnit builds a new
 * instance for each fact, so every test gets its own server, random content and random owner
 * token. The OneDrive tests cover upload, publish, rename and the three download routes. The Disk
 * tests cover escaped paths, public links, custom properties and reuse of existing folders.
 */
using CloudServices;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Talneren.CloudFilePublisher;
using Xunit;

namespace Talneren.Tests
{
	public class CloudFileStorageTests
	{
		private readonly CloudServer _server = CloudServer.Start();
		/// <summary>
		/// The random suffix makes the content unique, so a byte match proves it came from this
		/// upload.
		/// </summary>
		private readonly byte[] _bytes = Encoding.UTF8.GetBytes("contract text " + Guid.NewGuid());
		private readonly string _owner = "owner-" + Guid.NewGuid();

		[Fact]
		public async Task OneDriveUploadsPublishesRenamesAndDownloads()
		{
			var storage = new OneDriveFileStorage(_owner);
			var file = storage.UploadFile("docs/contract.txt", _bytes);

			var link = storage.PublishFile(file.DriveId, file.Id);
			storage.RenameFile(file.DriveId, file.Id, "signed.txt");

			var client = new HttpClient();
			// OneDrive requests carry the owner token with a Bearer prefix.
			client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _owner);
			Assert.Equal(_bytes, await client.GetByteArrayAsync(link));
			// Uploading to the renamed path returns the original Id, which proves the rename
			// reached the server.
			Assert.Equal(file.Id, storage.UploadFile("docs/signed.txt", _bytes).Id);
			Assert.Equal(_bytes, storage.DownloadFileFromPersonalStorage(file.Id));
			Assert.Equal(_bytes, storage.DownloadFileFromStorage(file.DriveId, file.Id));
			// A different identity can read through shared storage only because the file was
			// published.
			Assert.Equal(_bytes, new OneDriveFileStorage("reader-" + Guid.NewGuid()).DownloadFileFromSharedStorage(file.Id));
		}

		[Fact]
		public void OneDriveSharedDownloadNeedsAPublishedFile()
		{
			var storage = new OneDriveFileStorage(_owner);
			var file = storage.UploadFile("draft.txt", _bytes);
			var reader = new OneDriveFileStorage("reader-" + Guid.NewGuid());

			// An unpublished file fails with InvalidOperationException, while an unknown item id
			// fails with WebException.
			Assert.Throws<InvalidOperationException>(() => reader.DownloadFileFromSharedStorage(file.Id));
			Assert.Throws<WebException>(() => storage.DownloadFileFromStorage(file.DriveId, "unknown"));
		}

		[Fact]
		public async Task DiskUploadsTagsPublishesAndDownloads()
		{
			var storage = new YandexDiskFileStorage(_owner);

			var path = "Contract/Rec&1/error #1+.txt";
			var result = storage.UploadFile("Contract", "Rec&1", path, _bytes);
			var publicUrl = storage.PublishFile(result.PathToFile);

			Assert.Equal(path, result.PathToFile);
			// The public URL is fetched with no Authorization header.
			Assert.Equal(_bytes, await new HttpClient().GetByteArrayAsync(publicUrl));
			Assert.Equal(_bytes, storage.DownloadFileFromStorage(result.PathToFile));
			var client = new HttpClient();
			// Disk expects the bare token, with no Bearer prefix.
			client.DefaultRequestHeaders.Add("Authorization", _owner);
			var resource = JObject.Parse(await client.GetStringAsync(_server.BaseUrl + "/v1/disk/resources?path=" + Uri.EscapeDataString(path)));
			Assert.Equal("1", (string)resource["custom_properties"]["name"]);
			// The test fails if creating a folder that already exists throws.
			storage.CreateFolder("Contract");
		}

		[Fact]
		public void DiskUploadIntoExistingFolders()
		{
			var storage = new YandexDiskFileStorage(_owner);
			storage.UploadFile("Contract", "Rec1", "Contract/Rec1/first.txt", new byte[] { 1 });

			storage.UploadFile("Contract", "Rec1", "Contract/Rec1/second.txt", _bytes);

			Assert.Equal(_bytes, storage.DownloadFileFromStorage("Contract/Rec1/second.txt"));
		}
	}
}
