/*
 * Internal feed settings: base URL, API key and container names.
 */
using System.Collections.Generic;

namespace BraviNor.Base.Interfaces;

internal interface IFeedSettings
{
	string BaseUrl { get; set; }
	string ApiKey { get; set; }
	List<string> Containers { get; set; }
}
