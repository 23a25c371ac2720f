/*
 * Defines the fixed permission strings that gate assistant use, data queries, document generation,
 * web import, image updates, campaign preparation, approval and execution, history and
 * administration, and exposes them together as one collection.
 */
namespace Zenvitor.Assistant;

/// <summary>Permission tokens used exclusively by assistant use cases and administration.</summary>
public static class AssistantPermissions
{
    public const string Use = "assistant.use";
    public const string QueryData = "assistant.data.query";
    public const string GenerateDocuments = "assistant.documents.generate";
    public const string ImportWebArticles = "assistant.web-import.prepare";
    public const string UpdateImages = "assistant.images.prepare";
    public const string PrepareCampaigns = "assistant.campaigns.prepare";
    public const string ApproveCampaigns = "assistant.campaigns.approve";
    public const string ExecuteCampaigns = "assistant.campaigns.execute";
    public const string ViewHistory = "assistant.history.view";
    public const string AdministerProviders = "assistant.providers.manage";
    public const string ManageLimits = "assistant.limits.manage";

    /// <summary>
    /// Holds each of the eleven constants in declaration order; a new permission constant must also
    /// be added here to appear in the collection.
    /// </summary>
    public static IReadOnlyCollection<string> All { get; } =
    [
        Use,
        QueryData,
        GenerateDocuments,
        ImportWebArticles,
        UpdateImages,
        PrepareCampaigns,
        ApproveCampaigns,
        ExecuteCampaigns,
        ViewHistory,
        AdministerProviders,
        ManageLimits,
    ];
}
