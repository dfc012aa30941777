using System;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Backend base URL, shared by the Data-Service clients and the signed direct-PDF
/// fetch. Kept as a plain constant — not part of the DI container.
/// </summary>
public static class ApiConfig
{
    /// <summary>
    /// The trailing slash matters when relative paths are combined with this base.
    /// </summary>
    public const string BaseUrl = "https://api.learning.example/";

    /// <summary>Student build version.</summary>
    public const string AppVersion = "7.0";

    /// <summary>Tenant the API traffic is scoped to.</summary>
    public static readonly Guid? TenantId;
}
