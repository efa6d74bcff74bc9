// Stand-in for the SAT servers: SoapServices (filled by its own issue).
namespace SatServer;

public static class SoapServices
{
    public static void Map(WebApplication app, SatServerState state)
    {
    }
}
