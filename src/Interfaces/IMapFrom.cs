/*
 * Lets a type add its own AutoMapper mappings to a given Profile.
 */
using AutoMapper;

namespace BraviNor.Base.Interfaces;

public interface IMapFrom
{
	void Mapping(Profile profile);
}
