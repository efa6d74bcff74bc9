// Stand-in for the SAT servers: StatusService (filled by its own issue).
namespace SatServer;

public static class StatusService
{
    public static void Map(WebApplication app, SatServerState state)
    {
    }
}
