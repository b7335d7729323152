/*
 * Internal options pairing an endpoint with an application path.
 */
namespace BraviNor.Base.Interfaces;

internal interface IStaticApplicationOptions
{
	string Endpoint { get; set; }

	string ApplicationPath { get; set; }
}
