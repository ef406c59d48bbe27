// Stand-in for the strike server, which cannot be had: the HTTP API that src/Operations/ApiOperations
// calls (Api.cs), with its data in memory and seeded from seed.json (Store.cs), and the SignalR 2 hub
// that DetailsPage connects to (Hub.cs). Start it with --urls, as any ASP.NET Core program.
using StrikeServer;

ServerApp.Build(args).Run();

namespace StrikeServer
{
    public static class ServerApp
    {
        /// <summary>
        /// The server with its routes, not yet started; tests start it in-process.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // The client's models keep their own JSON names, so none are renamed.
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var store = new Store(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            Api.Map(app, store);
            Hub.Map(app, store);
            return app;
        }
    }
}
