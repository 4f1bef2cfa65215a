/*
 * Tests SharePointFileStorage against a CloudServer site: how versioned files are named, read
 * back, deleted and checked for locks, how characters are stripped from names, and the drive
 * operations it shares with OneDrive storage. Each fact gets a fresh server and record id from the
 * field initializers. The upload helper and the storage built in the constructor both use the
 * owner token.
 */
using CloudServices;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Talneren.CloudFilePublisher;
using Xunit;

namespace Talneren.Tests
{
	public class SharePointFileStorageTests
	{
		private readonly CloudServer _server = CloudServer.Start();
		/// <summary>
		/// The N format gives 32 hex digits with no hyphens, so the record id is a plain folder
		/// name.
		/// </summary>
		private readonly string _record = Guid.NewGuid().ToString("N");
		private readonly byte[] _first = Encoding.UTF8.GetBytes("version one");
		private readonly byte[] _second = Encoding.UTF8.GetBytes("version two");
		private readonly SharePointFileStorage _storage;

		public SharePointFileStorageTests()
		{
			_storage = Storage("owner");
		}

		private SharePointFileStorage Storage(string token)
		{
			return new SharePointFileStorage(token, _server.SiteUrl, new Uri(_server.SiteUrl));
		}

		private string Upload(int version, byte[] bytes)
		{
			// Stores report.pdf under Case/record with the given version number.
			return _storage.UploadExternalFile("report.pdf", bytes, bytes.Length, "Case", _record, version);
		}

		[Fact]
		public void UploadStoresEachVersionOnce()
		{
			var url = Upload(1, _first);

			// The stored layout is the library, then folder and record, then a folder named after
			// the file, then name_v<version>.ext. For version 1 of report.pdf that is
			// report.pdf/report_v1.pdf.
			Assert.Equal(_server.SiteUrl + "/Shared%20Documents/Case/" + _record + "/report.pdf/report_v1.pdf", url);
			// Uploading the same version a second time throws.
			Assert.Throws<Exception>(() => Upload(1, _second));
			// Reads take the original file name, the path with a leading slash, and the version
			// number.
			Assert.Equal(_first, _storage.GetExternalFileBytes("report.pdf", "/Case/" + _record + "/report.pdf", 1));
		}

		[Fact]
		public void LargeUploadReplacesTheFileAtTheRoot()
		{
			var name = "o'" + _record + "#_v1.bin";
			_storage.UploadLargeExternalFile(name, _first, _first.Length);

			// A second large upload with the same name replaces the first instead of throwing.
			_storage.UploadLargeExternalFile(name, _second, _second.Length);

			Assert.Equal(_second, _storage.GetExternalFileBytes("o'" + _record + "#.bin", "", 1));
		}

		[Fact]
		public void VersionsAreReadBack()
		{
			Upload(1, _first);
			Upload(2, _second);
			var stream = new MemoryStream();

			// This overload takes the path without a leading slash and writes the bytes into the
			// supplied writer.
			_storage.GetExternalFile("report.pdf", 1, "Case/" + _record + "/report.pdf", new BinaryWriter(stream));

			Assert.Equal(_first, stream.ToArray());
			Assert.Equal(_second, _storage.GetExternalFileBytes("report.pdf", "/Case/" + _record + "/report.pdf", 2));
			// Version 3 was never uploaded, so the read throws.
			Assert.Throws<Exception>(() => _storage.GetExternalFile("report.pdf", 3, "Case/" + _record + "/report.pdf", new BinaryWriter(new MemoryStream())));
		}

		[Fact]
		public void FilesAndFoldersAreDeleted()
		{
			Upload(1, _first);
			Upload(2, _second);
			var path = "/Case/" + _record + "/report.pdf";

			// Deletion takes the stored versioned name and the folder path with a trailing slash.
			_storage.DeleteExternalFile("report_v1.pdf", "Case/" + _record + "/report.pdf/", false, 0);

			Assert.Throws<WebException>(() => _storage.GetExternalFileBytes("report.pdf", path, 1));
			Assert.Equal(_second, _storage.GetExternalFileBytes("report.pdf", path, 2));

			_storage.DeleteExternalFolder("Case/" + _record);

			Assert.Throws<WebException>(() => _storage.GetExternalFileBytes("report.pdf", path, 2));
		}

		[Fact]
		public async Task LockCheckPassesForAFreeFileAndThrowsForACheckedOutOne()
		{
			Upload(1, _first);
			var path = "/Case/" + _record + "/report.pdf/";

			// Two calls in a row must both pass on a file nobody has checked out.
			_storage.IsFileLockedInStorage("report.pdf", 1, path);
			_storage.IsFileLockedInStorage("report.pdf", 1, path);

			var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Authorization", "Bearer other");
			// A second user checks out version 1 through the REST CheckOut call, using the site's
			// server-relative library path.
			var checkOut = _server.SiteUrl + "/_api/web/GetFileByServerRelativeUrl('/sites/records/Shared Documents" + path + "report_v1.pdf')/CheckOut()";
			Assert.True((await client.PostAsync(checkOut, null)).IsSuccessStatusCode);
			Assert.Throws<WebException>(() => _storage.IsFileLockedInStorage("report.pdf", 1, path));
		}

		[Fact]
		public void StrippedCharactersAreLeftOutOfEveryName()
		{
			var url = _storage.UploadExternalFile("re#port?.txt", _first, _first.Length, "Ca%se", _record + "&", 1);

			Assert.EndsWith("/Case/" + _record + "/report.txt/report_v1.txt", url);
			Assert.Equal(_first, _storage.GetExternalFileBytes("re#port?.txt", "/Ca%se/" + _record + "&/re#port?.txt", 1));
		}

		[Fact]
		public async Task DriveMembersPublishRenameAndDownload()
		{
			var owner = "owner-" + _record;
			var file = new OneDriveFileStorage(owner).UploadFile("site.txt", _first);
			// The SharePoint storage, using the same owner token, acts on a file that was uploaded
			// through OneDrive storage.
			var storage = Storage(owner);

			var link = storage.PublishFile(file.DriveId, file.Id);
			storage.RenameFile(file.DriveId, file.Id, "renamed.txt");

			// The published link is fetched with no Authorization header.
			Assert.Equal(_first, await new HttpClient().GetByteArrayAsync(link));
			Assert.Equal(file.Id, new OneDriveFileStorage(owner).UploadFile("renamed.txt", _first).Id);
			Assert.Equal(_first, storage.DownloadFileFromPersonalStorage(file.Id));
			Assert.Equal(_first, storage.DownloadFileFromStorage(file.DriveId, file.Id));
			Assert.Equal(_first, Storage("reader-" + _record).DownloadFileFromSharedStorage(file.Id));
		}
	}
}
