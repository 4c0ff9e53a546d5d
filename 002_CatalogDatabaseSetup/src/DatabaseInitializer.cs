/*
 * Creates the PostgreSQL login role and database for the catalog application and builds the
 * connection string the application then uses. DatabaseInitializer first connects to localhost as
 * the postgres superuser with an empty password, then, off Windows, pipes a psql script through
 * sudo as the postgres OS user. A caller holding the admin password can call
 * SetupWithPasswordAsync instead. Role and password constants are shared by both setup paths and
 * BuildConnectionString, so the created login and the application login stay in step. SetupResult
 * carries each outcome; SetupState, SetupStatus and SetupRequest are plain data holders.
 */
using Npgsql;
using Dapper;
using System.Diagnostics;

namespace Catalog.DatabaseSetup;

public class DatabaseInitializer
{
    public const string CatalogUser = "catalog";
    /// <summary>Set by the CATALOG_DB_PASSWORD environment variable; "Catalog1" when it is unset.</summary>
    public static readonly string CatalogPassword = Environment.GetEnvironmentVariable("CATALOG_DB_PASSWORD") ?? "Catalog1";

    /// <summary>
    /// A probe only: the connection is disposed right after opening, and any exception, including a
    /// malformed connection string, yields false rather than propagating.
    /// </summary>
    public async Task<bool> TryConnectAsync(string connectionString)
    {
        try
        {
            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Try to auto-create user and database (works when run as postgres or root)
    /// </summary>
    public async Task<SetupResult> TryAutoSetupAsync(string databaseName, int? port = null)
    {
        // A null password becomes an empty one, so this succeeds only where the server lets
        // postgres log in over localhost without a password.
        var result = await TrySetupWithPostgresAsync(databaseName, null, port);
        if (result.Success) return result;

        // Try sudo approach on Linux
        if (!OperatingSystem.IsWindows())
        {
            // Runs after any failure of the first attempt, including errors raised after it
            // connected.
            result = await TrySetupViaSudoAsync(databaseName, port);
            if (result.Success) return result;
        }

        // The specific messages from both attempts are dropped; the caller sees only this one.
        return SetupResult.Fail("Automatic setup failed. Please provide PostgreSQL admin credentials.");
    }

    /// <summary>
    /// Setup with specific port and password
    /// </summary>
    public async Task<SetupResult> SetupWithPasswordAsync(string databaseName, string postgresPassword, int? port = null)
    {
        return await TrySetupWithPostgresAsync(databaseName, postgresPassword, port);
    }

    private async Task<SetupResult> TrySetupWithPostgresAsync(string databaseName, string? password, int? port = null)
    {
        try
        {
            // Timeout is in seconds, so an unreachable server fails within about five seconds
            // instead of stalling setup.
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = "localhost",
                Database = "postgres",
                Username = "postgres",
                Password = password ?? string.Empty,
                Timeout = 5
            };
            // Without a port, Npgsql's default port applies.
            if (port.HasValue) csb.Port = port.Value;
            var connStr = csb.ConnectionString;

            await using var conn = new NpgsqlConnection(connStr);
            await conn.OpenAsync();

            // Check/create user
            var userCreated = false;
            // Checking first lets a rerun skip roles and databases that already exist instead of
            // failing on CREATE.
            if (!await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM pg_roles WHERE rolname = @user)", new { user = CatalogUser }))
            {
                // Role DDL cannot take bind parameters, so the constant user and the escaped
                // password are inlined.
                await conn.ExecuteAsync($"CREATE USER {CatalogUser} WITH PASSWORD '{EscapeLiteral(CatalogPassword)}' CREATEDB");
                userCreated = true;
            }

            // Check/create database
            var dbCreated = false;
            if (!await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM pg_database WHERE datname = @db)", new { db = databaseName }))
            {
                // Quoting keeps the name an identifier and makes it case-sensitive; my"db becomes
                // "my""db".
                await conn.ExecuteAsync($"CREATE DATABASE {QuoteIdentifier(databaseName)} OWNER {CatalogUser}");
                dbCreated = true;
            }
            else
            {
                // Database exists, ensure user has access
                await conn.ExecuteAsync($"GRANT ALL PRIVILEGES ON DATABASE {QuoteIdentifier(databaseName)} TO {CatalogUser}");
            }

            // The two flags pick one of four messages; both false means nothing was created and
            // only the GRANT ran.
            var message = (userCreated, dbCreated) switch
            {
                (true, true) => $"Created user '{CatalogUser}' and database '{databaseName}'",
                (true, false) => $"Created user '{CatalogUser}', database '{databaseName}' already exists",
                (false, true) => $"Created database '{databaseName}'",
                (false, false) => $"Database '{databaseName}' already exists"
            };

            return SetupResult.Ok(message, userCreated, dbCreated);
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("password authentication failed") || ex.Message.Contains("no password supplied"))
        {
            return SetupResult.Fail("PostgreSQL requires a password for the postgres user.");
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("Connection refused") || ex.Message.Contains("could not connect"))
        {
            return SetupResult.Fail("Cannot connect to PostgreSQL. Is the service running?");
        }
        catch (Exception ex)
        {
            return SetupResult.Fail($"Database setup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Try using sudo to run psql as postgres user (works on typical Linux installs)
    /// </summary>
    private async Task<SetupResult> TrySetupViaSudoAsync(string databaseName, int? port = null)
    {
        try
        {
            // The DO block creates the role only when missing; the SELECT yields a CREATE DATABASE
            // statement as text only when no such database exists, and \gexec makes psql run that
            // row. The quoted identifier is escaped again because it sits inside a string literal:
            // o'x becomes "o'x", written as "o''x".
            var sql = $@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '{CatalogUser}') THEN
        CREATE USER {CatalogUser} WITH PASSWORD '{EscapeLiteral(CatalogPassword)}' CREATEDB;
    END IF;
END
$$;

SELECT 'CREATE DATABASE {EscapeLiteral(QuoteIdentifier(databaseName))} OWNER {CatalogUser}'
WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = '{EscapeLiteral(databaseName)}')\gexec
";
            var psi = new ProcessStartInfo
            {
                FileName = "sudo",
                // The script goes in on standard input, because psql runs a -c string as plain SQL
                // and sends \gexec to the server; ON_ERROR_STOP makes a failing statement exit non-zero.
                ArgumentList = { "-u", "postgres", "psql", "-v", "ON_ERROR_STOP=1" },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (port.HasValue)
            {
                psi.ArgumentList.Add("-p");
                psi.ArgumentList.Add(port.Value.ToString());
            }

            using var process = Process.Start(psi);
            if (process == null)
                return SetupResult.Fail("Failed to start sudo process");

            // Closing standard input marks the end of the script so psql can finish; without it
            // WaitForExitAsync would keep waiting.
            await process.StandardInput.WriteAsync(sql);
            process.StandardInput.Close();
            await process.WaitForExitAsync();

            // Success reports both created flags as true even when the role and database already
            // existed.
            if (process.ExitCode == 0)
            {
                return SetupResult.Ok($"Database '{databaseName}' set up via sudo", true, true);
            }

            var error = await process.StandardError.ReadToEndAsync();
            return SetupResult.Fail($"sudo psql failed: {error}");
        }
        catch (Exception ex)
        {
            return SetupResult.Fail($"sudo setup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Doubles embedded double quotes and wraps the result; null becomes an empty quoted
    /// identifier.
    /// </summary>
    private static string QuoteIdentifier(string? name) => "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Doubles single quotes for use inside a SQL string literal, so it's becomes it''s; null
    /// becomes an empty string.
    /// </summary>
    private static string EscapeLiteral(string? value) => (value ?? string.Empty).Replace("'", "''");

    /// <summary>
    /// Builds the application login with the same user and password that setup creates, so the two
    /// must change together.
    /// </summary>
    public static string BuildConnectionString(string databaseName, int? port = null)
    {
        // No Timeout is set here, so Npgsql's default connect timeout applies, unlike the five
        // seconds used during setup.
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = "localhost",
            Database = databaseName,
            Username = CatalogUser,
            Password = CatalogPassword
        };
        if (port.HasValue) csb.Port = port.Value;
        return csb.ConnectionString;
    }
}

/// <summary>
/// Ok leaves Error null and Fail leaves Message null with both flags false, so callers read Success
/// before choosing which text to show.
/// </summary>
public class SetupResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public bool UserCreated { get; set; }
    public bool DatabaseCreated { get; set; }

    public static SetupResult Ok(string? message = null, bool userCreated = false, bool databaseCreated = false) => new()
    {
        Success = true,
        Message = message,
        UserCreated = userCreated,
        DatabaseCreated = databaseCreated
    };
    public static SetupResult Fail(string error) => new() { Success = false, Error = error };
}

public enum SetupState
{
    Ready,              // DB is connected and ready
    SetupRequired,      // Initial setup needed
    SetupInProgress,    // Setup is running
    SetupFailed         // Setup failed
}

public class SetupStatus
{
    public SetupState State { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Computed on each read; every non-Windows system, macOS included, reports "linux".
    /// </summary>
    public string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";
    public string? SetupScriptPath { get; set; }
    public string? DatabaseName { get; set; }
}

public class SetupRequest
{
    public string? PostgresPassword { get; set; }
}
