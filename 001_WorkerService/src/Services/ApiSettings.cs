namespace WorkerService.Services;

public class ApiSettings {
	private const string DevDomain = "localhost.api-host.example";
	private const string ProdDomain = "api-host.example";
	private const string DefaultDatacenter = "nl";

	public bool DevMode { get; }

	/// <summary>
	/// Replaces the base URL of every datacenter when set, so that runs and tests reach a server on
	/// this machine.
	/// </summary>
	public string? BaseUrl { get; init; }

	public ApiSettings(bool devMode) {
		DevMode = devMode;
	}

	/// <summary>
	/// Dev mode ignores the datacenter. Otherwise "de" gives "de.api-host.example"; null or empty
	/// falls back to "nl.api-host.example".
	/// </summary>
	public string GetDomain(string? datacenterCode = null) {
		if (DevMode) {
			return DevDomain;
		}
		if (!string.IsNullOrEmpty(datacenterCode)) {
			return $"{datacenterCode}.{ProdDomain}";
		}
		return $"{DefaultDatacenter}.{ProdDomain}";
	}

	public string GetMailApiBaseUrl(string datacenterCode) {
		if (!string.IsNullOrEmpty(BaseUrl)) {
			return BaseUrl;
		}
		// The trailing slash keeps relative paths under mail1 when combined with a base Uri.
		return $"https://{GetDomain(datacenterCode)}/mail1/";
	}
}
