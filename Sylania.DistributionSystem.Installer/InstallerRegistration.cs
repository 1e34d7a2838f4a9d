/*
 * Registers the installer's services in a dependency injection container, applying the caller's
 * options once at registration. The options object is built, passed to the callback, and then
 * shared as a singleton with every service that asks for it.
 */
using Sylania.DistributionSystem.Installer.Jobs.Uninstalling;
using Sylania.DistributionSystem.Installer.Jobs.Update;
using Sylania.DistributionSystem.Installer.Jobs.Update.Stages;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zio;
using Zio.FileSystems;

namespace Sylania.DistributionSystem.Installer;

public static class InstallerRegistration
{
    public static IServiceCollection RegisterInstallerServices(this IServiceCollection services)
    {
        // Passes an empty callback, so every option keeps its default value.
        return RegisterInstallerServices(services, _ => { });
    }

    public static IServiceCollection RegisterInstallerServices(this IServiceCollection services,
        Action<InstallationOptions> optionsAction)
    {
        var options = new InstallationOptions();
        optionsAction(options);
        // The packages folder is created up front because the factory builder places per-package
        // database files inside it.
        if (!Directory.Exists(options.PackagesConfigPath))
            Directory.CreateDirectory(options.PackagesConfigPath);

        services.AddSingleton(options);
        // The typed client gets a three-minute timeout, and relative request URIs resolve against
        // the configured bundle base address.
        services.AddHttpClient<BundleRangeDownloader>(o =>
        {
            o.Timeout = TimeSpan.FromMinutes(3);
            o.BaseAddress = options.BundleBaseAddress;
        });
        // The builder holds only the mode, the path and a logger, so one shared instance can
        // create per-package factories on demand.
        services.AddSingleton<IPackageDbContextFactoryBuilder>(sp => new PackageDbContextFactoryBuilder(options.PackageDbMode, options.PackagesConfigPath, sp.GetRequiredService<ILogger<PackageDbContextFactoryBuilder>>()));
        // Scoped registrations give each DI scope its own file system and its own update and
        // uninstall components.
        services.AddScoped<IFileSystem, PhysicalFileSystem>();

        services.AddScoped<InstallerUpdateHandler>();
        services.AddScoped<SliceWriter>();
        services.AddScoped<FileFinalizer>();
        services.AddScoped<UpdatePipeline>();
        services.AddScoped<UpdatePlanner>();
        services.AddScoped<CompressionManager>();
        services.AddScoped<FileRemover>();
        services.AddScoped<PackageCacheSynchronizer>();
        services.AddScoped<Uninstaller>();
        return services;
    }
}
