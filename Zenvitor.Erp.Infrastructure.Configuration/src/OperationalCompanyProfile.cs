using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Infrastructure.Configuration;

/// <summary>One company offered at sign-in: its catalogue id and the connection profile it uses.</summary>
public sealed record OperationalCompanyProfile(string Id, OperationalConnectionProfile Profile)
{
    /// <summary>The profile's display name, or its database when the profile has none.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Profile.DisplayName) ? Profile.Database : Profile.DisplayName;
}
