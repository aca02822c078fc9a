/*
 * Decides whether recorded safety evidence covers a fixed set of gates for an OAuth feature,
 * without ever turning that feature on. Evaluate checks each record against the private
 * gate-to-authority table and keeps at most one valid record per gate. It collects a message for
 * every rejected field or record, then derives the missing gates, completeness and a status
 * sentence. NormalizeOneLine and LooksLikeSecretMaterial do the per-field checks and write into
 * the message list Evaluate passes in. The returned evaluation reports ProductiveEnabled as the
 * literal false in every case.
 */
namespace DaltaLor.Core;

/// <summary>Non-activating safety gate for the planned OpenAI subscription OAuth feature.</summary>
/// <remarks>Official sources (verified 2026-05-24): OpenAI Codex authentication
/// https://developers.openai.com/codex/auth.md; Codex pricing
/// https://developers.openai.com/codex/pricing; Auto-recharge
/// https://help.openai.com/articles/10855054-openai-auto-recharge; OAuth 2.0 binding
/// https://www.rfc-editor.org/rfc/rfc6749.html; PKCE https://www.rfc-editor.org/rfc/rfc7636.html;
/// AI network isolation https://www.rfc-editor.org/rfc/rfc9446.html. Evidence is useful
/// metadata, never proof of authorization; runtime profile authority remains local and deny-first.</remarks>
public sealed record OpenAiOAuthHermesSafetyEvidence(
    string Gate,string Authority,string EvidenceReference,DateTimeOffset VerifiedAtUtc);

/// <summary>Evaluation of future OAuth readiness. It deliberately cannot enable production.</summary>
public sealed record OpenAiOAuthHermesReadinessEvaluation(
    string Schema,bool EvidenceComplete,bool EligibleForSeparateExplicitActivation,
    bool ActivationDecisionRecorded,bool ProductiveEnabled,IReadOnlyList<string> MissingGates,
    IReadOnlyList<string> InvalidEvidence,string Status);

public static class OpenAiOAuthHermesReadiness
{
    public const string Schema="daltalor-openai-oauth-hermes-readiness/v1";
    /// <summary>
    /// Maps each of the twelve gate names to the one authority string accepted for it. Lookups are
    /// ordinal, so "No_Api_Key" counts as an unknown gate.
    /// </summary>
    private static readonly IReadOnlyDictionary<string,string> RequiredAuthorities=
        new Dictionary<string,string>(StringComparer.Ordinal)
        {
            ["official_oauth_path"]="official_documentation",
            ["subscription_only_no_api_billing"]="official_documentation",
            ["no_api_key"]="official_documentation",
            ["auto_recharge_disabled"]="visible_user_decision",
            ["credential_isolation"]="local_verification",
            ["exact_egress_preview"]="local_verification",
            ["restricted_tool_surface"]="local_verification",
            ["positive_explicit_turn"]="local_verification",
            ["oauth_failure_no_fallback"]="local_verification",
            ["local_failure_no_oauth_fallback"]="local_verification",
            ["offline_local_unchanged"]="local_verification",
            ["explicit_activation_decision"]="visible_user_decision" };

    public static OpenAiOAuthHermesReadinessEvaluation Evaluate(
        IEnumerable<OpenAiOAuthHermesSafetyEvidence> evidence,DateTimeOffset nowUtc)
    {
        if(nowUtc.Offset!=TimeSpan.Zero)nowUtc=nowUtc.ToUniversalTime();
        var records=(evidence??[]).ToArray();
        var invalid=new List<string>();
        var validByGate=new Dictionary<string,OpenAiOAuthHermesSafetyEvidence>(StringComparer.Ordinal);
        foreach(var record in records)
        {
            if(record is null){invalid.Add("Null evidence record.");continue;}
            // All three fields are normalized before the null check below, so a record with
            // several bad fields adds one message per field.
            var gate=NormalizeOneLine(record.Gate,"gate",100,invalid);
            var authority=NormalizeOneLine(record.Authority,"authority",100,invalid);
            var reference=NormalizeOneLine(record.EvidenceReference,"evidence reference",500,invalid);
            if(gate is null || authority is null || reference is null)continue;
            if(!RequiredAuthorities.TryGetValue(gate,out var requiredAuthority)){
                invalid.Add($"Unknown OAuth safety gate '{gate}'.");continue;}
            if(!authority.Equals(requiredAuthority,StringComparison.Ordinal)){
                invalid.Add($"Gate '{gate}' requires authority '{requiredAuthority}', not '{authority}'.");continue;}
            // Rejects an unset timestamp and any timestamp more than five minutes after nowUtc;
            // older timestamps of any age pass.
            if(record.VerifiedAtUtc==default || record.VerifiedAtUtc.ToUniversalTime()>nowUtc.AddMinutes(5)){
                invalid.Add($"Gate '{gate}' has an invalid verification timestamp.");continue;}
            // The first valid record for a gate is kept and counts toward coverage; a later one
            // only adds a message, which still blocks completeness.
            if(!validByGate.TryAdd(gate,record))
                invalid.Add($"Gate '{gate}' has ambiguous duplicate evidence.");
        }
        // explicit_activation_decision is excluded, so only the other eleven gates can be missing;
        // the ordinal sort keeps the list order stable.
        var missing=RequiredAuthorities.Keys
            .Where(gate=>!gate.Equals("explicit_activation_decision",StringComparison.Ordinal))
            .Where(gate=>!validByGate.ContainsKey(gate))
            .OrderBy(gate=>gate,StringComparer.Ordinal)
            .ToArray();
        // Any invalid message blocks completeness, even one from an unknown gate. Example: all
        // eleven gates valid plus a second no_api_key record gives 0 missing, 1 invalid and the
        // blocked status.
        var complete=missing.Length==0 && invalid.Count==0;
        // The decision is reported whenever a valid record for it exists, even when the evidence
        // is incomplete. Eligibility is the same value as completeness.
        var decisionRecorded=validByGate.ContainsKey("explicit_activation_decision");
        var status=complete
            ? decisionRecorded
                ? "All pre-activation evidence and a visible activation decision are recorded. The productive runtime remains disconnected; this contract cannot enable or run OAuth."
                : "All pre-activation evidence metadata is complete. A separate visible activation decision is still required; this contract cannot enable or run OAuth."
            : $"OAuth remains blocked: {missing.Length} required gate(s) are missing and {invalid.Count} evidence record(s) are invalid.";
        return new(Schema,complete,complete,decisionRecorded,false,missing,invalid.ToArray(),status);
    }

    /// <summary>
    /// Returns a new dictionary on each call, so callers that modify the result do not affect the
    /// table Evaluate uses.
    /// </summary>
    public static IReadOnlyDictionary<string,string> RequiredGateAuthorities()=>
        RequiredAuthorities.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal);

    private static string? NormalizeOneLine(string? value,string label,int maximum,ICollection<string> invalid)
    {
        // Null becomes empty and the value is trimmed before the length limit applies. Any control
        // character left inside, such as a tab or line break, rejects the value.
        var normalized=(value??string.Empty).Trim();
        if(normalized.Length==0 || normalized.Length>maximum ||
            normalized.Any(char.IsControl)){
            invalid.Add($"OAuth safety evidence {label} must contain 1 to {maximum:N0} visible characters.");
            return null;
        }
        // Only the field passed with the exact label "evidence reference" goes through the secret
        // check; gate and authority do not.
        if(label.Equals("evidence reference",StringComparison.Ordinal) &&
            LooksLikeSecretMaterial(normalized))
        {
            invalid.Add("OAuth safety evidence references must be non-secret stable identifiers without tokens, headers, cookies or key-value credential material.");
            return null;
        }
        return normalized;
    }

    private static bool LooksLikeSecretMaterial(string value)
    {
        // Any "=" rejects the reference, so a URL with a query such as "?page=2" fails. The two
        // key prefixes are checked on the lowercased text, while the last prefix is matched
        // case-sensitively on the original.
        var lower=value.ToLowerInvariant();
        return value.Contains('=') ||
            lower.Contains("bearer ",StringComparison.Ordinal) ||
            lower.Contains("authorization:",StringComparison.Ordinal) ||
            lower.Contains("cookie:",StringComparison.Ordinal) ||
            lower.StartsWith("sk-",StringComparison.Ordinal) ||
            lower.StartsWith("ghp_",StringComparison.Ordinal) ||
            value.StartsWith("eyJ",StringComparison.Ordinal);
    }
}
