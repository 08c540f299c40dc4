// Stand-in for Microsoft Graph sendMail and its sign-in (the tenant's token endpoint), for trying
// the portal's Graph mail off the cloud. Start:
//   dotnet run --project stubs/GraphStandIn -- --urls http://127.0.0.1:5090 --ClientId <id>
//     --ClientSecret <secret> [--Certificate <.cer/.pem path or base64>] [--TenantId <tenant>]
// and point the portal at it with Lab:Graph:AuthorityHost and Lab:Graph:ApiBase.
namespace LabPortal.Stubs;

public static class Program
{
    public static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        GraphStandIn.Map(app);
        app.Run();
    }
}
