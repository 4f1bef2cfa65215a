/*
 * Shapes the sharedWithMe listing as a value array of entries, each wrapping a remote item whose
 * own id and parent drive locate the shared file.
 */
using Newtonsoft.Json;

namespace Talneren.CloudFilePublisher
{
	internal class GetSharedFilesResultDto
	{
		[JsonProperty(PropertyName = "value")]
		public SharedFileDto[] Items { get; set; }
	}

	internal class SharedFileDto
	{
		[JsonProperty(PropertyName = "id")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "remoteItem")]
		public FileDto RemoteFile { get; set; }
	}
}
