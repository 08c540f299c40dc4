namespace LabPortal.Web.Services;

/// <summary>The user of the current request, as ActorAccessor resolves it.</summary>
public sealed class Actor
{
    public string Sam { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Upn { get; init; } = "";
    public bool IsAdmin { get; init; }
}
