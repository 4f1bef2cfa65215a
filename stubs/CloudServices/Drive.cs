// Stand-in for the Graph drive API (/v1.0/): one drive per user, told apart by the token.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudServices
{
	public partial class CloudServer
	{
		private readonly Dictionary<string, string> _drives = new Dictionary<string, string>();
		private readonly Dictionary<string, DriveItem> _items = new Dictionary<string, DriveItem>();

		private class DriveItem : Blob
		{
			public string Id { get; set; }
			public string DriveId { get; set; }
			public string Path { get; set; }
			public bool HasLink { get; set; }
			public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
		}

		private (int, object) Drive(string method, string path, string user, byte[] body)
		{
			if (!_drives.TryGetValue(user, out var myDrive))
				_drives[user] = myDrive = NewId();
			var upload = Regex.Match(path, "^/v1.0/me/drive/root:/(.+):/content$");
			if (method == "PUT" && upload.Success)
			{
				var status = 200;
				var item = _items.Values.FirstOrDefault(i => i.DriveId == myDrive && i.Path == upload.Groups[1].Value);
				if (item == null)
				{
					item = new DriveItem { Id = NewId(), DriveId = myDrive, Path = upload.Groups[1].Value };
					_items[item.Id] = item;
					status = 201;
				}
				item.Bytes = body;
				return (status, Describe(item));
			}
			if (method == "GET" && path == "/v1.0/me/drive/sharedWithMe")
			{
				// Every linked item on another drive is listed, whatever the link's scope, whereas
				// the real sharedWithMe lists only items shared with that user.
				return (200, new
				{
					value = _items.Values.Where(i => i.HasLink && i.DriveId != myDrive).Select(i => new
					{
						id = i.Id,
						name = i.Name,
						remoteItem = new { id = i.Id, parentReference = new { driveId = i.DriveId } }
					})
				});
			}
			var match = Regex.Match(path, "^/v1.0/(?:me/drive|drives/([^/]+))/items/([^/]+)(/content|/createLink)?$");
			var driveId = match.Groups[1].Success ? match.Groups[1].Value : myDrive;
			if (!match.Success || !_items.TryGetValue(match.Groups[2].Value, out var found) || found.DriveId != driveId)
				return (404, new { error = new { code = "itemNotFound" } });
			switch (method + match.Groups[3].Value)
			{
				case "GET/content":
					return (200, found.Bytes);
				case "POST/createLink":
					var request = ParseJson(body);
					var scope = (string)request["scope"];
					found.HasLink = true;
					// webUrl serves the raw bytes, not a sharing page as in Graph.
					return (201, new { link = new { type = (string)request["type"], scope, webUrl = AddFileAddress(found, scope != "anonymous") } });
				case "PATCH":
					found.Path = found.Path.Substring(0, found.Path.Length - found.Name.Length) + (string)ParseJson(body)["name"];
					return (200, Describe(found));
			}
			return (405, null);
		}

		private static object Describe(DriveItem item)
		{
			return new
			{
				id = item.Id,
				name = item.Name,
				size = item.Bytes.Length,
				parentReference = new { driveId = item.DriveId, driveType = "business" }
			};
		}
	}
}
