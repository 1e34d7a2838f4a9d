// Stand-in for the maker's distribution server, which is not part of this project: it packs a
// local content folder (<content>/<version>/<depot guid>/<files…>) into manifests and bundles at
// start and serves them over the routes that the launcher and the installer call.
using DistributionServer;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: DistributionServer <content folder> [--urls http://127.0.0.1:9000]");
    return 1;
}

var app = StubServer.Build(args[0], args[1..]);
app.Run();
return 0;
