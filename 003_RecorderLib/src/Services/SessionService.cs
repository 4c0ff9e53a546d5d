using RecorderLib.Data;
using RecorderLib.Data.Entities;

namespace RecorderLib.Services;

public class SessionService
{
    private readonly RecorderDbContext _db;

    public SessionService(RecorderDbContext db)
    {
        _db = db;
    }

    /// <summary>The session's start, end and paused seconds, or null when it does not exist.</summary>
    public async Task<Session?> GetDetailsAsync(int sessionId) => await _db.Sessions.FindAsync(sessionId);
}
