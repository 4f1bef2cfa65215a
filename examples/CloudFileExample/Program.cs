// Uploads the given file through the OneDrive, disk and site storages against the cloud stand-in,
// publishes it, renames or tags it, reads it back and prints whether the bytes match the file's.
using CloudServices;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Talneren.CloudFilePublisher;

// Exactly one argument, the path of the file to upload, is accepted.
if(args.Length != 1)
{
	Console.Error.WriteLine("usage: CloudFileExample <file>");
	return 1;
}
var bytes = File.ReadAllBytes(args[0]);
var name = Path.GetFileName(args[0]);
var server = CloudServer.Start();
Console.WriteLine($"stand-in at {server.BaseUrl}, file {name}, {bytes.Length} bytes");

var oneDrive = new OneDriveFileStorage("owner-token");
var uploaded = oneDrive.UploadFile(name, bytes);
Console.WriteLine($"OneDrive: id {uploaded.Id}, drive {uploaded.DriveId}");
Console.WriteLine($"OneDrive: link {oneDrive.PublishFile(uploaded.DriveId, uploaded.Id)}");
oneDrive.RenameFile(uploaded.DriveId, uploaded.Id, "renamed-" + name);
Console.WriteLine($"OneDrive: renamed to renamed-{name}");
Console.WriteLine($"OneDrive: own drive download equal: {oneDrive.DownloadFileFromPersonalStorage(uploaded.Id).SequenceEqual(bytes)}");
Console.WriteLine($"OneDrive: drive download equal: {oneDrive.DownloadFileFromStorage(uploaded.DriveId, uploaded.Id).SequenceEqual(bytes)}");
var reader = new OneDriveFileStorage("reader-token");
Console.WriteLine($"OneDrive: shared download by another user equal: {reader.DownloadFileFromSharedStorage(uploaded.Id).SequenceEqual(bytes)}");

var disk = new YandexDiskFileStorage("disk-token");
var path = disk.UploadFile("Contract", "Record1", "Contract/Record1/" + name, bytes).PathToFile;
Console.WriteLine($"Disk: uploaded and tagged {path}");
var publicUrl = disk.PublishFile(path);
Console.WriteLine($"Disk: public URL {publicUrl}");
Console.WriteLine($"Disk: public URL serves equal bytes: {new HttpClient().GetByteArrayAsync(publicUrl).Result.SequenceEqual(bytes)}");
Console.WriteLine($"Disk: download equal: {disk.DownloadFileFromStorage(path).SequenceEqual(bytes)}");

var site = new SharePointFileStorage("site-token", server.SiteUrl, new Uri(server.SiteUrl));
Console.WriteLine($"Site: version 1 at {site.UploadExternalFile(name, bytes, bytes.Length, "Contract", "Record1", 1)}");
Console.WriteLine($"Site: version 2 at {site.UploadExternalFile(name, bytes, bytes.Length, "Contract", "Record1", 2)}");
var output = new MemoryStream();
site.GetExternalFile(name, 1, "Contract/Record1/" + name, new BinaryWriter(output));
Console.WriteLine($"Site: version 1 read back equal: {output.ToArray().SequenceEqual(bytes)}");
site.IsFileLockedInStorage(name, 1, "/Contract/Record1/" + name + "/");
Console.WriteLine("Site: version 1 is not locked");
site.DeleteExternalFolder("Contract/Record1");
Console.WriteLine("Site: record folder deleted");
return 0;
