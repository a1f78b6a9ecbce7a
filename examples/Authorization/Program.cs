// Example: initialise the auth library with options, sign in, check the sign-in status and ask the
// licence API whether the application may be used; stubs/Servers answers, and always refuses.
// Run: dotnet run --project examples/Authorization [-- <licence API address>]
// Without an address the example starts stubs/Servers itself on a free loopback port.
using System;
using System.IO;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib;
using Alnolix.Authorization.AuthLib.Authentication;
using Alnolix.Authorization.AuthLib.Exceptions;
using Alnolix.Authorization.AuthLib.Utils;
using Servers;
using SignIn;

class Options : AlnolixAuthOptions
{
    public Guid AppId { get; set; }
    public string CountryCode { get; set; }
    public string DataDir { get; set; }
    public string AddonsDir { get; set; }
    public bool NoSession { get; set; }
    public string DebugSettingsFile { get; set; }
    public string LogFile { get; set; }
    public bool ExtendConnectionTimeouts { get; set; }
    public bool UseStagingServices { get; set; }
    public string StagingApiAddress { get; set; }
    public bool UseCustomProxy { get; set; }
    public bool UseLowercaseProfileName { get; set; }
    public string ProxyHost { get; set; }
    public int ProxyPort { get; set; }
    public bool ProxyUseDefaultCredentials { get; set; }
    public string ProxyUsername { get; set; }
    public string ProxyPassword { get; set; }
}

static class Program
{
    static async Task Main(string[] args)
    {
        using var servers = args.Length == 0 ? StubServers.Start() : null;
        var options = new Options
        {
            AppId = Guid.NewGuid(),
            DataDir = Directory.CreateTempSubdirectory("authlib-example-").FullName,
            UseStagingServices = true,
            StagingApiAddress = args.Length > 0 ? args[0] : servers.ApiAddress.ToString(),
        };
        await AuthLibInitializer.Initialize(options);

        // The sign-in stand-in leaves what an interactive B2C sign-in would leave in MSAL's token cache.
        var tokenCache = new LocalFileStorage(new Guid("6605C8DC-5253-4015-9449-A242C716D6F4"));
        CachedSignIn.Put(bytes => tokenCache.SaveBytes(bytes), typeof(UserAuthentication).Assembly, "ann@example.com", "Ann Example");

        await UserAuthentication.UpdateSignInStatus();
        Console.WriteLine($"sign-in: {UserAuthentication.Status} ({UserAuthentication.UserInfo.FullName}, {UserAuthentication.UserInfo.Email})");

        using var api = new AuthApiClient("1.0.0", options.UseStagingServices, options.StagingApiAddress);
        api.OnUserMessageReceived += (s, message) => Console.WriteLine("user message: " + message);
        try
        {
            var answer = await api.CanUseApplication(options.AppId);
            Console.WriteLine("can use application: " + answer.CanUseApplication);
        }
        catch (FailedApiCallException ex)
        {
            Console.WriteLine("licence API refused: " + (ex.ErrorMessage ?? ex.HttpStatusCode?.ToString() ?? ex.HttpException?.Message));
        }
        catch (NotSignedInException)
        {
            Console.WriteLine("not signed in");
        }
        AuthLibInitializer.Dispose();
    }
}
