/*
 * Declares a storage contract with two kinds of members. One kind addresses files by name, folder
 * path and version number, covering upload, read, delete, checkout and publishing. The other
 * addresses a file by a drive or storage id plus an item id. Implementations throw
 * NotSupportedException for members they do not serve.
 */
using System.IO;

namespace Talneren.CloudFilePublisher
{
	public interface IFileStorage
	{ 
		UploadResult UploadFile(string fileName, byte[] byteArray);
		UploadResult UploadFile(string schemaName, string parentEntityName, string fileName, byte[] byteArray);
		string PublishFile(string path);
		void GetExternalFile(string fileName, int fileNumber, string filePath, BinaryWriter binaryWriter);
		void DeleteExternalFile(string fileName, string filePath, bool isVersion, int number);
		void DeleteExternalFolder(string folder);
		void IsFileLockedInStorage(string fileName, int version, string path);
		byte[] GetExternalFileBytes(string fileName, string path, int version);
		string UploadExternalFile(string fileName, byte[] byteArray, int size, string entitySchemaName, string parentEntityName, int versionNumber);

		/// <summary>
		/// The members from here down take an id pair or a path rather than a version number.
		/// </summary>
		string PublishFile(string storageId, string fileId);
		void RenameFile(string storageId, string fileId, string fileName);
		void RenameFile(string filePath);
		byte[] DownloadFileFromPersonalStorage(string fileId);
		byte[] DownloadFileFromSharedStorage(string fileId);
		byte[] DownloadFileFromStorage(string storageId, string fileId);
		byte[] DownloadFileFromStorage(string path);

	}

}
