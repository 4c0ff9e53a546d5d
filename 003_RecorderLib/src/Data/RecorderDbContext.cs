using Microsoft.EntityFrameworkCore;
using RecorderLib.Data.Entities;

namespace RecorderLib.Data;

/// <summary>
/// The recorder database. The host picks the provider through the options it passes in.
/// </summary>
public class RecorderDbContext : DbContext
{
    public RecorderDbContext(DbContextOptions<RecorderDbContext> options) : base(options)
    {
    }

    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<SourceRecording> SourceRecordings => Set<SourceRecording>();
    public DbSet<Chunk> Chunks => Set<Chunk>();
}
