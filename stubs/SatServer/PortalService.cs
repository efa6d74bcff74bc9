// Stand-in for the SAT servers: PortalService (filled by its own issue).
namespace SatServer;

public static class PortalService
{
    public static void Map(WebApplication app, SatServerState state)
    {
    }
}
