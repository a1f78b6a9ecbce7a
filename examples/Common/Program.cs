// Example: the Alnolix.Common stack used the way VelreTro's main window starts up. It initialises the
// auth library, checks the sign-in status, asks the licence API for the user's applications and falls
// back to the offline cache when the API cannot be used. Run stubs/Servers first and pass its address:
//   dotnet run --project examples/Common -- --UseStagingServices --StagingApiAddress="http://127.0.0.1:5000/UserApplications/"
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Data;
using Alnolix.Common.Authorization.AuthLib.Exceptions;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using SignIn;

var options = CommandLineOptions.Parse(args);
options.DataDir ??= Directory.CreateTempSubdirectory("common-example-").FullName;
await AuthLibInitializer.Initialize(options);

await UserAuthentication.UpdateSignInStatus();
if (UserAuthentication.Status == AuthenticationStatuses.NotSignedIn)
{
    // VelreTro would show the B2C sign-in window here; the sign-in stand-in fills the token cache instead
    CachedSignIn.Put(bytes => new LocalFileStorage(new Guid("6605C8DC-5253-4015-9449-A242C716D6F4")).SaveBytes(bytes),
        typeof(UserAuthentication).Assembly, "user@example.com", "Example User");
    await UserAuthentication.UpdateSignInStatus();
}
Console.WriteLine($"sign-in status: {UserAuthentication.Status} ({UserAuthentication.UserInfo.Email})");

using var apiClient = new AuthApiClient("VelreTro example 1.0", options.UseStagingServices, options.StagingApiAddress);
apiClient.OnUserMessageReceived += (s, message) => Console.WriteLine("user message: " + message);
var requestedVersions = new Dictionary<Guid, RequestedAppVersion> { [Guid.NewGuid()] = new() { Channel = AppChannels.Stable } };
IEnumerable<UserApplication> applications;
try
{
    applications = (await apiClient.GetUserApplications(requestedVersions, true)).Applications;
    Console.WriteLine("from the licence API:");
}
catch (ConnectionException ex)
{
    Console.WriteLine("licence API: " + (ex is FailedApiCallException failed ? failed.ErrorMessage ?? failed.ExtraLogDetails : ex.ExtraLogDetails));
    applications = OfflineApplicationsCache.GetApplications()?.Applications ?? Array.Empty<UserApplication>();
    Console.WriteLine("from the offline cache:");
}
foreach (var app in applications)
    Console.WriteLine($"  {app.Name} {app.Version}: {app.Status}");
if (!applications.Any())
    Console.WriteLine("  (no applications)");
AuthLibInitializer.Dispose();
