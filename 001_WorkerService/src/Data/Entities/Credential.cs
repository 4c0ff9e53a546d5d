/*
 * Entity row holding an optional refresh token, access token, token expiry and user identity
 * against a required datacenter code, with creation and update timestamps defaulting to UTC now.
 */
namespace WorkerService.Data.Entities;

public class Credential
{
    public int Id { get; set; }
    public required string DatacenterCode { get; set; }
    public string? RefreshToken { get; set; }
    public string? AccessToken { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
