/*
 * Exercises DatabaseInitializer against the local PostgreSQL cluster. It covers setup through sudo
 * as the postgres user, setup with the postgres password, and a connection probe on a port where
 * no server listens.
 */
using Catalog.DatabaseSetup;
using Npgsql;
using RecorderLib.Sources;

namespace Catalog.Tests;

public class DatabaseInitializerTests
{
    private readonly DatabaseInitializer _initializer = new();

    [Fact]
    public async Task AutoSetupCreatesUserAndDatabaseThroughSudo()
    {
        const string database = "catalog_test_auto_setup";
        // Dropping the database first means the setup below has to create it anew.
        ProcessHelper.Run("sudo", $"-u postgres dropdb --if-exists {database}");

        var result = await _initializer.TryAutoSetupAsync(database);

        Assert.True(result.Success, result.Error);
        Assert.Contains("via sudo", result.Message);
        Assert.True(await _initializer.TryConnectAsync(DatabaseInitializer.BuildConnectionString(database)));
        // On a port where no server listens, the sudo path must not set up the default server instead.
        Assert.False((await _initializer.TryAutoSetupAsync(database, 1)).Success);
    }

    [Fact]
    public async Task SetupWithPasswordChecksThePostgresPassword()
    {
        const string password = "catalog-test-admin";
        // Sets a known password so the password path has something to check against; the test
        // stops here if sudo or psql fails.
        Assert.True(ProcessHelper.Run("sudo", $"-u postgres psql -c \"ALTER USER postgres PASSWORD '{password}'\"").Success);

        var ok = await _initializer.SetupWithPasswordAsync("catalog_test_password_setup", password, 5432);
        // The same database name is reused, so only the password differs between the two calls.
        var wrong = await _initializer.SetupWithPasswordAsync("catalog_test_password_setup", "not-the-password");

        Assert.True(ok.Success, ok.Error);
        Assert.False(wrong.Success);
        Assert.Equal("PostgreSQL requires a password for the postgres user.", wrong.Error);
    }

    [Fact]
    public async Task TryConnectIsFalseWithoutAServer()
    {
        // Port 1 has no listener, and the 2-second timeout keeps the failed connect short.
        var connectionString = new NpgsqlConnectionStringBuilder(DatabaseInitializer.BuildConnectionString("postgres", 1)) { Timeout = 2 }.ConnectionString;
        Assert.False(await _initializer.TryConnectAsync(connectionString));
    }
}
