/*
 * Asset output format; Original is the zero value and so the default.
 */
namespace BraviNor.Base.Interfaces;

public enum AssetFormat
{
	Original,
	Webp
}
