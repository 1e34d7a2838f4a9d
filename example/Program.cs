// Starts the update system as the launcher does, against a distribution server:
//   Example <server address> <data folder> <install folder>
using Example;
using JalnoLio.Common.Install;
using JalnoLio.Common.Products.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SignIn;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Example <server address> <data folder> <install folder>");
    return 1;
}

using var host = LauncherHost.Build(new Uri(args[0]), args[1], new ExampleProduct(args[2]));
var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Example");
// Handlers are attached before the host starts, so state changes are logged from the very start.
foreach (var product in host.Services.GetRequiredService<IProductService>().Products)
    product.StateChanged += (_, e) =>
        logger.LogInformation("{Product}: {OldState} -> {NewState}", product.ShortName, e.OldState, e.NewState);

await host.StartAsync();
// The answer is only logged here; startup continues whether or not the terms were accepted.
var termsAccepted = await host.Services.GetRequiredService<ITermsAndConditionsService>().UserHasAccepted();
logger.LogInformation("Terms and privacy notice accepted: {Accepted}", termsAccepted);
// Signing in raises OnLoginSuccess on the shared IAuthService. StandInAuthService grants nothing
// by itself, so no product is owned.
host.Services.GetRequiredService<StandInAuthService>().Login();
// Runs until the host is asked to stop, for example by Ctrl+C under the Generic Host's console
// lifetime.
await host.WaitForShutdownAsync();
return 0;
