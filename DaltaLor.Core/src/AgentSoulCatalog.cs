using System.Security.Cryptography;
using System.Text.Json;
namespace DaltaLor.Core;

/// <summary>Focused behavior profile applied to the model's existing reasoning method.</summary>
public sealed record AgentSoulTraits(
    double Initiative,
    double Clarification,
    double PlanningDepth,
    double Creativity,
    double ArtisticInterpretation,
    double CriticalReview,
    double ResponseDetail,
    double ModularityPreference);

/// <summary>
/// A preset pairs a fixed set of trait values with a free-text directive. The Id is its key,
/// separate from the DisplayName shown to the user.
/// </summary>
public sealed record AgentSoulPreset(string Id, string DisplayName, AgentSoulTraits Traits, string Directive);

/// <summary>
/// A language is only an Id and a DisplayName. No trait or directive data is attached to it.
/// </summary>
public sealed record AgentSoulLanguage(string Id, string DisplayName);

/// <summary>Optional historical or creative influence for generated prompt language.</summary>
public sealed record AgentSoulDesignInfluence(string Id, string DisplayName, string Guidance);
