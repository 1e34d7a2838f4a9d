/*
 * Builds the launcher's Generic Host. The installer services fetch bundles from the server and
 * keep package data under the data folder, and the common services are registered as singletons.
 * Products look for their installed instances before the host is returned.
 */
using JalnoLio.Common.Api;
using JalnoLio.Common.Authentication;
using JalnoLio.Common.Install;
using JalnoLio.Common.Install.Configuration;
using JalnoLio.Common.Install.Configuration.Depots;
using JalnoLio.Common.Persistence;
using JalnoLio.Common.Products;
using JalnoLio.Common.Products.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SignIn;
using Sylania.DistributionSystem.Installer;

namespace Example;

/// <summary>
/// The launcher's host part: the installer, the common layer, the sign-in stand-in and the given
/// products in one Generic Host, with the update runner as its hosted service.
/// </summary>
public static class LauncherHost
{
    public static IHost Build(Uri serverAddress, string dataFolder, params Product[] products)
    {
        // This static value is read only when a client is constructed without a base address of
        // its own, so it has to be set before any SylaniaApiClient is created.
        SylaniaApiClient.BaseAddress = serverAddress;
        var builder = Host.CreateApplicationBuilder();
        var services = builder.Services;
        services.RegisterInstallerServices(options =>
        {
            options.BundleBaseAddress = serverAddress;
            options.PackagesConfigPath = Path.Combine(dataFolder, "packages");
        });
        services.AddSingleton<IDataStore>(new JsonDataStore(Path.Combine(dataFolder, "local.json")));
        services.AddSingleton<ITermsAndConditionsService, TermsAndConditionsService>();
        services.AddSingleton<StandInAuthService>();
        // Resolving through the concrete registration gives IAuthService the same instance that
        // Program calls Login on, so its OnLoginSuccess reaches every subscriber.
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<StandInAuthService>());
        foreach (var product in products)
            services.AddSingleton(product);
        services.AddSingleton<IProductService, ProductService>();
        services.AddSingleton<A32XBinariesConfiguration>();
        services.AddSingleton<DepotConfiguration>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddHostedService<UpdateRunnerHostedService>();

        var host = builder.Build();
        // Runs at build time, so each product's Instance reflects the disk before the host starts.
        host.Services.GetRequiredService<IProductService>().InitialiseProducts();
        return host;
    }
}
