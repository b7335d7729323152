/*
 * SignalR hub relaying a client's log string to all other connected clients, not the sender.
 */
using BraviNor.Base.Interfaces;
using Microsoft.AspNetCore.SignalR;

namespace BraviNor.Base.Hubs
{
    public class LogHub: Hub<ILogHub>
    {
        public async Task Log(string logEvent)
        {
            await Clients.Others.Log(logEvent);
        }
    }
}
