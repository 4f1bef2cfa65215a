/*
 * Reads only the webUrl nested under link in a createLink response.
 */
using Newtonsoft.Json;

namespace Talneren.CloudFilePublisher
{
	internal class LinkResponseDto
	{
		[JsonProperty(PropertyName = "link")]
		public LinkDto Link { get; set; }
	}

	internal class LinkDto
	{
		[JsonProperty(PropertyName = "webUrl")]
		public string WebUrl { get; set; }
	}
}
