/*
 * Sends one TeamsCard message asynchronously.
 */
using System.Threading.Tasks;

using BraviNor.Base.Entities;
using BraviNor.Base.Entities.TeamsClient;

namespace BraviNor.Base.Interfaces;

public interface ITeamsClient
{
	public Task SendMessage(TeamsCard card);
}
