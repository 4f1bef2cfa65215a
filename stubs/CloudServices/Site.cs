// Stand-in for a site's REST API (_api/web/): one site under /sites/records whose "Shared Documents"
// library holds folders and files, with checkouts kept per user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudServices
{
	public partial class CloudServer
	{
		private const string SitePath = "/sites/records";
		private readonly HashSet<string> _folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SitePath + "/Shared Documents" };
		private readonly Dictionary<string, SiteFile> _siteFiles = new Dictionary<string, SiteFile>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Address of the stand-in site, passed to a caller as its site URL.
		/// </summary>
		public string SiteUrl => BaseUrl + SitePath;

		private class SiteFile : Blob
		{
			public string CheckedOutBy { get; set; }
		}

		/// <summary>
		/// Answers a request whose path follows "_api/web/", such as
		/// GetFolderByServerRelativeUrl('/sites/records/Shared Documents/Case')/Files('a_v1.txt')/$value.
		/// </summary>
		private (int, object) Site(string method, string call, string user, byte[] body)
		{
			// Only these three calls are recognized, and any other _api/web/ call gets 404,
			// whereas the real site REST API offers many more.
			var match = Regex.Match(call, @"^(GetFolderByServerRelativeUrl|GetFileByServerRelativeUrl|folders/AddUsingPath)\((?:DecodedUrl=)?'([^']*)'\)(.*)$");
			if (!match.Success)
				return (404, null);
			var target = match.Groups[2].Value.TrimEnd('/');
			var rest = match.Groups[3].Value;
			var folderExists = _folders.Contains(target);
			_siteFiles.TryGetValue(target, out var file);
			var notFound = (404, new { error = new { message = "File Not Found." } });
			var add = Regex.Match(rest, @"^/Files/add\(url='([^']*)',overwrite=(true|false)\)$");
			var value = Regex.Match(rest, @"^/Files\('([^']*)'\)/\$value$");
			switch (match.Groups[1].Value + " " + method)
			{
				case "folders/AddUsingPath POST":
					if (!_folders.Contains(target.Substring(0, Math.Max(0, target.LastIndexOf('/')))))
						return notFound;
					_folders.Add(target);
					return (200, new { ServerRelativeUrl = target });
				case "GetFolderByServerRelativeUrl POST" when rest == "":
					return folderExists ? (200, new { ServerRelativeUrl = target }) : notFound;
				case "GetFolderByServerRelativeUrl POST" when add.Success:
					var name = target + "/" + add.Groups[1].Value;
					if (!folderExists)
						return notFound;
					if (_siteFiles.ContainsKey(name) && add.Groups[2].Value == "false")
						return (400, new { error = new { message = "A file with this name already exists." } });
					_siteFiles[name] = new SiteFile { Bytes = body };
					return (200, new { Name = add.Groups[1].Value, ServerRelativeUrl = name, LinkingUrl = new Uri(new Uri(BaseUrl), name).AbsoluteUri });
				case "GetFolderByServerRelativeUrl GET" when value.Success:
					return _siteFiles.TryGetValue(target + "/" + value.Groups[1].Value, out var read) ? (200, read.Bytes) : notFound;
				case "GetFolderByServerRelativeUrl DELETE" when rest == "":
					if (!folderExists)
						return notFound;
					_folders.RemoveWhere(f => f.Equals(target, StringComparison.OrdinalIgnoreCase) || f.StartsWith(target + "/", StringComparison.OrdinalIgnoreCase));
					foreach (var key in _siteFiles.Keys.Where(f => f.StartsWith(target + "/", StringComparison.OrdinalIgnoreCase)).ToList())
						_siteFiles.Remove(key);
					return (200, null);
				case "GetFileByServerRelativeUrl DELETE" when rest == "":
					return _siteFiles.Remove(target) ? (200, null) : notFound;
				case "GetFileByServerRelativeUrl POST" when rest == "/CheckOut()":
					if (file == null)
						return notFound;
					if (file.CheckedOutBy != null)
						return (423, new { error = new { message = "The file is checked out for editing." } });
					file.CheckedOutBy = user;
					return (200, null);
				// Any token can undo any checkout here, because the stub never compares the user
				// with CheckedOutBy.
				case "GetFileByServerRelativeUrl POST" when rest == "/UndoCheckOut()":
					if (file == null)
						return notFound;
					file.CheckedOutBy = null;
					return (200, null);
			}
			return (405, null);
		}
	}
}
