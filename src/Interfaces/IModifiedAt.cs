/*
 * Marks an entity with a settable, offset-aware modification time.
 */
using System;

namespace BraviNor.Base.Interfaces;

public interface IModifiedAt
{
	DateTimeOffset ModifiedAt { get; set; }
}
