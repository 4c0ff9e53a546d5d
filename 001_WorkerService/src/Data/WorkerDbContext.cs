/*
 * Entity Framework Core context for the worker's own database, holding task sessions, per-chunk
 * upload records and stored credentials as queryable sets.
 */
using Microsoft.EntityFrameworkCore;
using WorkerService.Data.Entities;

namespace WorkerService.Data;

public class WorkerDbContext : DbContext
{
    public WorkerDbContext(DbContextOptions<WorkerDbContext> options) : base(options)
    {
    }

    public DbSet<TaskSession> TaskSessions => Set<TaskSession>();
    public DbSet<ChunkUpload> ChunkUploads => Set<ChunkUpload>();
    public DbSet<Credential> Credentials => Set<Credential>();
}
