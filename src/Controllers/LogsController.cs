/*
 * Exposes POST /Logs, which accepts any JSON body and broadcasts it unchanged to every client
 * connected to LogHub; nothing is stored.
 */
using BraviNor.Base.Hubs;
using BraviNor.Base.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace BraviNor.Base.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class LogsController : ControllerBase
    {
        private readonly IHubContext<LogHub, ILogHub> _hubContext;

        public LogsController(IHubContext<LogHub, ILogHub> hubContext)
        {
            _hubContext = hubContext;
        }

        [HttpPost]
        public async Task PublishLog(object logMessage)
        {
            await _hubContext.Clients.All.Log(logMessage);
        }
    }
}
