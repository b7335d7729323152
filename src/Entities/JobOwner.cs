/*
 * Owner of a job; values start at 1, so a default zero matches neither member.
 */
namespace BraviNor.Base.Entities;

public enum JobOwner
{
	Queue = 1,
	Paused = 2
}
