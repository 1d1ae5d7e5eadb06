using QuadeNor.Rmm.Agent;
if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("This agent supports Windows desktops and Windows Server.");
// The helper flags are stripped before the host parses args, so they never reach configuration.
var builder=Host.CreateApplicationBuilder(new HostApplicationBuilderSettings{Args=args.Where(x=>x is not "--remote-helper" and not "--update-helper").ToArray(),ContentRootPath=AppContext.BaseDirectory});
// The update-helper flag is tested first, so it wins if both flags are passed. Each helper
// registers only its own service.
if(args.Contains("--update-helper")){builder.Services.AddWindowsService(o=>o.ServiceName=UpdateBroker.Service);builder.Services.AddHostedService<UpdateBroker>();await builder.Build().RunAsync();return;}
if(args.Contains("--remote-helper")){builder.Services.AddWindowsService(o=>o.ServiceName="QuadeNorRmmRemote");builder.Services.AddHostedService<RemoteBroker>();await builder.Build().RunAsync();return;}
builder.Services.AddWindowsService(o=>o.ServiceName="QuadeNor RMM Agent");
builder.Services.AddSingleton<AgentStateStore>();builder.Services.AddSingleton<InventoryCollector>();builder.Services.AddSingleton<InspectionCollector>();builder.Services.AddSingleton<RemoteBrokerClient>();builder.Services.AddSingleton<UpdateBrokerClient>();
builder.Services.AddSingleton<WindowsMetricCollector>();
// The URL must be HTTPS. Plain HTTP is allowed only for a loopback address with
// Agent:AllowLocalHttp set, and this is checked when the client is first created.
builder.Services.AddSingleton<TelemetryWorker>();builder.Services.AddHttpClient("server",client=>{var url=new Uri(builder.Configuration["Agent:ServerUrl"]??throw new InvalidOperationException("Set Agent__ServerUrl."));if(url.Scheme!="https"&&!(url.Scheme=="http"&&url.IsLoopback&&builder.Configuration.GetValue<bool>("Agent:AllowLocalHttp")))throw new InvalidOperationException("HTTPS is required. HTTP is only available for explicitly enabled loopback development.");client.BaseAddress=url;client.Timeout=TimeSpan.FromSeconds(30);});
builder.Services.AddHostedService<AgentWorker>();
// Hosting through the factory runs the same TelemetryWorker instance that other services receive
// as a singleton.
builder.Services.AddHostedService(services=>services.GetRequiredService<TelemetryWorker>());
await builder.Build().RunAsync();
