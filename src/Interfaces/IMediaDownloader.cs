/*
 * Downloads media into DownloadedFile results from a URL, from one attachment, or from many, with
 * optional headers and WebP conversion. The whole interface is marked obsolete. The URL overload
 * carries its own obsolete mark and is the only one that takes an existing ETag.
 */
using System.Collections.Generic;

using System.Threading.Tasks;

using BraviNor.Base.Services;

namespace BraviNor.Base.Interfaces;

[System.Obsolete("This class is deprecated and will be removed in a future version.")]
public interface IMediaDownloader
{
	[System.Obsolete("This method is deprecated and will be removed in a future version.")]
	public Task<DownloadedFile> Download(
		string url,
		string? existingETag = null,
		IDictionary<string, string>? headers = null,
		bool convertToWebP = false);
	public Task<DownloadedFile> Download(
		IAttachment attachment,
		IDictionary<string, string>? headers = null,
		bool convertToWebP = false);
	public Task<List<DownloadedFile>> Download(
		IEnumerable<IAttachment> attachments,
		IDictionary<string, string>? headers = null,
		bool convertToWebP = false);
}
