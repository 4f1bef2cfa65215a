/*
 * Maps the JSON returned for an uploaded drive item onto typed properties, including the nested
 * parent reference whose driveId becomes the upload result's drive id.
 */
using Newtonsoft.Json;

namespace Talneren.CloudFilePublisher
{
	internal class FileDto
	{
		[JsonProperty(PropertyName = "id")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "size")]
		public int Size { get; set; }

		[JsonProperty(PropertyName = "parentReference")]
		public DriveReferenceDto Drive { get; set; }
	}

	internal class DriveReferenceDto
	{
		[JsonProperty(PropertyName = "driveId")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "driveType")]
		public string Type { get; set; }
	}
}
