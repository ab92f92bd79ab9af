using AipDatabase.AIP.Service.Infrastructures;
using AipGateway.AIP.Service.Services.Interfaces;
using AipGateway.API.Application.Configurations;
using AipGateway.API.Repositories;
using AipGateway.API.Services;
using AipGateway.API.Services.Interfaces;
using Microsoft.AspNetCore.Builder;

namespace AipGateway.AIP.Service.WindowsService
{
    /// <summary>
    /// What the service and its workers share: the registrations of the gateway and the web app
    /// that serves them on the configured port.
    /// </summary>
    public static class AipGatewayHost
    {
        public static WebApplicationBuilder CreateBuilder(AipSettings aipSettings)
        {
            // The content root is the executable's folder, so configuration files beside it are
            // found whatever the working directory is.
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory
            });

            builder.Services.AddSingleton(aipSettings);
            builder.Services.AddSingleton<IDatabaseFactory, DatabaseFactory>();
            builder.Services.AddSingleton<IAipDbRepository, AipDbRepository>();
            // Registered as a ready instance, built from the same settings object as the one
            // registered above.
            builder.Services.AddSingleton(new AipFileManager(aipSettings));
            builder.Services.AddSingleton<IAipFileService, AipFileService>();
            builder.Services.AddSingleton<IApiAipService, ApiAipService>();
            builder.Services.AddControllers();
            return builder;
        }

        public static void Run(WebApplicationBuilder builder, AipSettings aipSettings)
        {
            WebApplication app = builder.Build();
            app.MapControllers();
            // Listens on localhost only, on the configured port, and blocks until the app stops.
            app.Run($"http://localhost:{aipSettings.Port}");
        }
    }
}
