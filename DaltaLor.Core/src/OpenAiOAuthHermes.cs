/*
 * Groups fixed snake_case string identifiers into two sets, evidence authorities and safety gates,
 * as const fields so other code can refer to them by name instead of repeating the literals.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DaltaLor.Core;

public static class OpenAiOAuthHermesEvidenceAuthority
{
    /// <summary>
    /// Being const, each value is copied into calling code at compile time, so a changed string
    /// reaches other assemblies only once they are rebuilt.
    /// </summary>
    public const string OfficialDocumentation = "official_documentation";
    public const string LocalVerification = "local_verification";
    public const string VisibleUserDecision = "visible_user_decision";
}

public static class OpenAiOAuthHermesSafetyGate
{
    /// <summary>
    /// There are twelve gate identifiers, each the member name written in lower snake case.
    /// </summary>
    public const string OfficialOAuthPath = "official_oauth_path";
    public const string SubscriptionOnlyNoApiBilling = "subscription_only_no_api_billing";
    public const string NoApiKey = "no_api_key";
    public const string AutoRechargeDisabled = "auto_recharge_disabled";
    public const string CredentialIsolation = "credential_isolation";
    public const string ExactEgressPreview = "exact_egress_preview";
    public const string RestrictedToolSurface = "restricted_tool_surface";
    public const string PositiveExplicitTurn = "positive_explicit_turn";
    public const string OAuthFailureNoFallback = "oauth_failure_no_fallback";
    public const string LocalFailureNoOAuthFallback = "local_failure_no_oauth_fallback";
    public const string OfflineLocalUnchanged = "offline_local_unchanged";
    public const string ExplicitActivationDecision = "explicit_activation_decision";
}
