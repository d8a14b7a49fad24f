using Galnenex.ServerHost;

// Two modes from one executable:
//   service  – run by the Service Control Manager: spawn node, keep it alive, log
//   "open-browser" – open the page once the server answers
if (args is ["open-browser", ..])
{
    // The port comes from the same registry lookup the service uses, so both modes agree on where
    // the server listens.
    await BrowserLauncher.OpenWhenReadyAsync(ServerLayout.FromInstallation().Port);
    return;
}

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options => options.ServiceName = ServerLayout.ServiceName);
// Resolved once at startup; resolving also puts aside untrusted settings and adopts legacy data
// before anything runs.
builder.Services.AddSingleton(ServerLayout.FromInstallation());
builder.Services.AddSingleton<ServerLog>();
builder.Services.AddHostedService<NodeServerService>();

builder.Build().Run();
