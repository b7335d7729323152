/*
 * Resolves the JobOwner, Queue or Paused, of a named job.
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IJobOwnership
{
	JobOwner GetOwner(string jobName);
}
