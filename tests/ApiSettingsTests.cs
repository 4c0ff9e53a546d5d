/*
 * Checks that ApiSettings picks the API host by datacenter code and dev mode, and that a set
 * BaseUrl is used as the mail API base. It also checks the labels TaskStatusMapper gives to task
 * status codes.
 */
using WorkerService.Services;

namespace Catalog.Tests;

public class ApiSettingsTests
{
    [Fact]
    public void DomainsFollowDevModeAndDatacenter()
    {
        var production = new ApiSettings(devMode: false);

        Assert.Equal("de.api-host.example", production.GetDomain("de"));
        // An empty code gives the same nl host as calling with no code at all.
        Assert.Equal("nl.api-host.example", production.GetDomain(""));
        Assert.Equal("nl.api-host.example", production.GetDomain());
        Assert.Equal("localhost.api-host.example", new ApiSettings(devMode: true).GetDomain("de"));
        Assert.Equal("https://de.api-host.example/mail1/", production.GetMailApiBaseUrl("de"));
        Assert.Equal("http://localhost:5090/mail1/", new ApiSettings(false) { BaseUrl = "http://localhost:5090/mail1/" }.GetMailApiBaseUrl("de"));
    }

    [Fact]
    public void TaskStatusLabels()
    {
        short[] statuses = [0, 1, 2, 3, -1];
        // Codes 3 and -1 both come out as "unknown", so unmapped codes on either side of the known
        // range share one label.
        Assert.Equal(["open", "completed", "closed", "unknown", "unknown"], statuses.Select(TaskStatusMapper.MapTaskStatus));
    }
}
