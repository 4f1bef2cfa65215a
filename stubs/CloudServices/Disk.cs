// Stand-in for the disk REST API (/v1/disk/): one disk of folders and files per user, told apart by
// the token.
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
	public partial class CloudServer
	{
		private readonly Dictionary<string, Dictionary<string, DiskEntry>> _disks = new Dictionary<string, Dictionary<string, DiskEntry>>();

		private class DiskEntry : Blob
		{
			public bool IsFolder { get; set; }
			public JObject Properties { get; } = new JObject();
			public string PublicUrl { get; set; }
		}

		private (int, object) Disk(string method, string path, string query, string user, byte[] body)
		{
			// Any token is accepted and gets its own new empty disk on first use, whereas the real
			// disk API rejects an unknown token with 401.
			if (!_disks.TryGetValue(user, out var disk))
				_disks[user] = disk = new Dictionary<string, DiskEntry>();
			var parameters = HttpUtility.ParseQueryString(query);
			var target = (parameters["path"] ?? "").Trim('/');
			disk.TryGetValue(target, out var entry);
			var slash = target.LastIndexOf('/');
			var parentExists = slash < 0 || disk.TryGetValue(target.Substring(0, slash), out var parent) && parent.IsFolder;
			var notFound = (404, new { error = "DiskNotFoundError", description = "Resource not found." });
			switch (method + " " + path)
			{
				case "PUT /v1/disk/resources":
					if (entry != null || !parentExists)
						return (409, new { error = entry != null ? "DiskPathPointsToExistentDirectoryError" : "DiskPathDoesntExistsError" });
					disk[target] = new DiskEntry { IsFolder = true };
					return (201, null);
				case "GET /v1/disk/resources/upload":
					if (!parentExists || entry != null && parameters["overwrite"] != "true")
						return (409, new { error = parentExists ? "DiskResourceAlreadyExistsError" : "DiskPathDoesntExistsError" });
					return (200, new { href = AddUploadAddress(bytes => disk[target] = new DiskEntry { Bytes = bytes }) });
				case "PATCH /v1/disk/resources":
					if (entry == null)
						return notFound;
					entry.Properties.Merge(ParseJson(body)["custom_properties"]);
					return (200, Describe(entry));
				case "PUT /v1/disk/resources/publish":
					if (entry == null)
						return notFound;
					// The public URL here serves the file's raw bytes, whereas the real public_url
					// opens a web page.
					entry.PublicUrl = entry.PublicUrl ?? AddFileAddress(entry, false);
					return (200, new { href = BaseUrl + "/v1/disk/resources?path=" + HttpUtility.UrlEncode(target) });
				case "GET /v1/disk/resources":
					return entry == null ? notFound : (200, Describe(entry));
				case "GET /v1/disk/resources/download":
					return entry == null || entry.IsFolder ? notFound : (200, new { href = AddFileAddress(entry, false) });
			}
			return (405, null);
		}

		private static object Describe(DiskEntry entry)
		{
			return new { public_url = entry.PublicUrl, custom_properties = entry.Properties };
		}
	}
}
