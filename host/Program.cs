using BraviNor.Base.Constants;
using BraviNor.Base.Extensions;
using BraviNor.Base.Host;
using BraviNor.Base.Hubs;
using BraviNor.Base.Runtime;

// Commands and the Publisher, Worker and Review roles end here with their exit code.
var exitCode = await FeedRuntime.TryRunAsync(
    args, Environment.GetEnvironmentVariable("RUNTIME_ROLE"), FeedCatalogue.CreateRuntimeOptions());
if (exitCode is { } code)
{
    return code;
}

// API mode: POST /Logs forwards a log event to every client of the log hub.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpServices();
builder.Services.AddSignalR();

var app = builder.Build();
app.UseCustomPathBase(builder.Configuration[ConfigurationKeys.PATH_BASE]);
app.MapControllers();
app.MapHub<LogHub>("/hubs/logs");
await app.RunAsync();
return 0;

public partial class Program;
