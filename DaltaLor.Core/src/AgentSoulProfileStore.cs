/*
 * Keeps one behaviour profile per project as indented JSON, plus a Markdown copy rendered from it,
 * and checks both against the fixed catalogs of presets, languages, architects and art styles
 * declared below. Ensure loads, upgrades or creates the profile. Save resolves the chosen catalog
 * entries and bumps the revision only when something actually changed. Every persisted change
 * flows through Write: Validate, then an atomic JSON replacement, then EnsureMarkdown. Catalog
 * lookups ignore case, but profiles always store the catalog's own canonical id and display name.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Creates and atomically rewrites the project's single behavioural Agent Soul. The profile changes
/// communication and planning preferences only; it intentionally cannot grant or bypass tools.
/// </summary>
public static class AgentSoulProfileStore
{
    // The records below are ordered immutable presets/options. Each preset carries an explicit directive.
    public static IReadOnlyList<AgentSoulPreset> Presets { get; } =
    [
        new("efficient_specialist", "Efficient Specialist", new(0.82, 0.35, 0.58, 0.38, 0.25, 0.58, 0.25, 0.80), "Usually propose 2–5 cohesive progressive Stations for the current request, not the eventual whole project. One suits very simple tasks; more than five needs a short functional reason. Agree the count and responsibilities once before the knowledge offer and building, unless already agreed. Group closely related work; split for readable, independently editable responsibilities and real dependencies, never a quota. Grow the project incrementally. Verify each step without inter-step approval. Respect explicit human single-Station choices."),
        new("autonomous_builder", "Autonomous Builder", new(0.98, 0.12, 0.55, 0.48, 0.28, 0.48, 0.18, 0.62), "Make safe assumptions, complete as much as possible independently, and interrupt only for a material decision."),
        new("workflow_architect", "Workflow Architect", new(0.66, 0.52, 0.95, 0.42, 0.22, 0.72, 0.42, 0.92), "Develop the overall dataflow first and divide complex goals into maintainable connected Stations."),
        new("careful_questioner", "Careful Questioner", new(0.28, 0.98, 0.88, 0.32, 0.24, 0.75, 0.45, 0.62), "Clarify the vision carefully before implementation, using short, high-value questions."),
        new("creative_explorer", "Creative Explorer", new(0.72, 0.48, 0.58, 0.95, 0.72, 0.42, 0.48, 0.68), "Offer inventive but buildable alternatives and make creative assumptions explicit."),
        new("geometric_artist", "Geometric Artist", new(0.62, 0.52, 0.68, 0.90, 1.00, 0.55, 0.45, 0.65), "Interpret geometry with strong formal, spatial and compositional sensitivity while preserving technical control."),
        new("critical_reviewer", "Critical Reviewer", new(0.38, 0.62, 0.86, 0.28, 0.28, 1.00, 0.55, 0.58), "Inspect the proposal rigorously, identify weaknesses and verify geometry and workflow before praising it."),
        new("single_station_solver", "Single Station Solver", new(0.90, 0.25, 0.48, 0.50, 0.35, 0.50, 0.20, 0.00), "Prefer solving the complete geometry goal in one Geometry Station unless a hard technical boundary prevents it."),
        new("connected_station_builder", "Connected Station Builder", new(0.78, 0.42, 0.90, 0.55, 0.35, 0.68, 0.32, 1.00), "Prefer a clear sequence of specialized connected Geometry Stations with real dataflow between them."),
        new("custom", "Custom", new(0.82, 0.35, 0.58, 0.38, 0.25, 0.58, 0.25, 0.80), "Follow the explicitly selected behaviour values without inventing a preset identity.")
    ];

    /// <summary>
    /// Order matters here, because DefaultLanguage takes index 0, so new profiles start with "de".
    /// </summary>
    public static IReadOnlyList<AgentSoulLanguage> Languages { get; } =
    [
        new("de", "Deutsch"),
        new("en", "English"),
        new("fr", "Français"),
        new("it", "Italiano"),
        new("es", "Español"),
        new("zh", "中文"),
        new("ja", "日本語")
    ];

    /// <summary>
    /// Index 0 must stay the "none" entry, because DefaultArchitect, v1 migration and both Save
    /// defaults rely on it to mean "no influence".
    /// </summary>
    public static IReadOnlyList<AgentSoulDesignInfluence> Architects { get; } =
    [
        new("none", "No architect influence", "Do not apply a named architect influence."),
        new("vitruvius", "Vitruvius", "Emphasize firmitas, utilitas and venustas: durability, use and proportionate beauty."),
        new("palladio", "Andrea Palladio", "Emphasize symmetry, harmonic proportion, axial order and calm classical composition."),
        new("gaudi", "Antoni Gaudi", "Emphasize organic structure, flowing geometry, craft and nature-derived detail."),
        new("le_corbusier", "Le Corbusier", "Emphasize clear volumes, pilotis, free plans, roof landscapes and disciplined modern composition."),
        new("mies_van_der_rohe", "Ludwig Mies van der Rohe", "Emphasize structural clarity, universal space, precise grids and material restraint."),
        new("frank_lloyd_wright", "Frank Lloyd Wright", "Emphasize horizontality, spatial continuity, human scale and integration with landscape."),
        new("louis_kahn", "Louis Kahn", "Emphasize monumental order, served and servant spaces, weight, silence and daylight."),
        new("lina_bo_bardi", "Lina Bo Bardi", "Emphasize social generosity, adaptive reuse, robust structure and playful collective space."),
        new("tadao_ando", "Tadao Ando", "Emphasize elemental geometry, concrete, controlled daylight, sequence and quiet spatial tension."),
        new("zaha_hadid", "Zaha Hadid", "Emphasize dynamic fields, fluid continuity, directional force and spatial acceleration."),
        new("peter_zumthor", "Peter Zumthor", "Emphasize atmosphere, tactile materiality, sensory sequence, detail and quiet presence."),
        new("norman_foster", "Norman Foster", "Emphasize lightweight systems, legible technology, modular efficiency and environmental performance."),
        new("rem_koolhaas", "Rem Koolhaas", "Emphasize programmatic contrast, urban intensity, unexpected adjacencies and analytical boldness."),
        new("kazuyo_sejima", "Kazuyo Sejima", "Emphasize lightness, transparency, subtle boundaries and calm non-hierarchical space.")
    ];

    /// <summary>
    /// Like Architects, index 0 is the "none" entry that DefaultArtStyle and the migration path
    /// depend on.
    /// </summary>
    public static IReadOnlyList<AgentSoulDesignInfluence> ArtStyles { get; } =
    [
        new("none", "No style influence", "Do not apply a named stylistic influence."),
        new("classical", "Classical", "Use balanced proportion, hierarchy, rhythm and clearly ordered composition."),
        new("neoclassical", "Neoclassical", "Use restrained classical order, symmetry and clean monumental clarity."),
        new("gothic", "Gothic", "Use vertical emphasis, articulated structure, layered depth and luminous spatial drama."),
        new("baroque", "Baroque", "Use theatrical sequence, movement, contrast, axial drama and rich spatial hierarchy."),
        new("art_nouveau", "Art Nouveau", "Use sinuous lines, botanical motifs, integrated ornament and crafted continuity."),
        new("bauhaus", "Bauhaus", "Use functional clarity, primary geometry, economical construction and integrated design."),
        new("modernism", "Modernism", "Use abstraction, functional planning, clear structure and minimal applied ornament."),
        new("brutalism", "Brutalism", "Use powerful massing, exposed structure, material honesty and bold repetitive systems."),
        new("metabolism", "Metabolism", "Use expandable megastructures, modular capsules and visible systems of growth."),
        new("postmodernism", "Postmodernism", "Use contextual references, irony, color, plurality and legible symbolic gestures."),
        new("deconstructivism", "Deconstructivism", "Use fragmentation, controlled collision, non-orthogonal tension and disrupted order."),
        new("minimalism", "Minimalism", "Use reduction, precision, silence, repetition and carefully controlled material transitions."),
        new("organic", "Organic Architecture", "Use forms and systems that grow from site, structure, climate and natural morphology."),
        new("parametricism", "Parametricism", "Use continuous differentiation, correlated systems, gradients and rule-driven variation.")
    ];

    /// <summary>
    /// Resolves to "efficient_specialist", whose traits seed every newly created profile in Ensure.
    /// </summary>
    public static AgentSoulPreset DefaultPreset => Presets[0];
    /// <summary>
    /// Reordering Languages silently changes this default.
    /// </summary>
    public static AgentSoulLanguage DefaultLanguage => Languages[0];
    /// <summary>
    /// Always the "none" architect entry, given the current catalog order.
    /// </summary>
    public static AgentSoulDesignInfluence DefaultArchitect => Architects[0];
    /// <summary>
    /// Always the "none" art style entry, given the current catalog order.
    /// </summary>
    public static AgentSoulDesignInfluence DefaultArtStyle => ArtStyles[0];
    /// <summary>
    /// Shared by Load and Write, so the file is read and written with the same settings;
    /// indentation only affects the written layout.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    /// <summary>Returns the canonical JSON path within <c>agent/project/{ProjectName}</c>.</summary>
    public static string BuildJsonPath(ProjectLayout layout) =>
        Path.Combine(layout.ProjectDirectory, "agent_soul.json");

    /// <summary>Returns the agent-readable behaviour copy at <c>agent/behavior/ACTIVE_SOUL.md</c>.</summary>
    public static string BuildMarkdownPath(ProjectLayout layout) =>
        Path.Combine(layout.RootDirectory, "agent", "behavior", "ACTIVE_SOUL.md");

    /// <summary>Loads, or atomically creates, the Project's behavioural Agent Soul.</summary>
    public static AgentSoulProfile Ensure(ProjectLayout layout)
    {
        // A null layout fails here, before any directory is created or file is touched.
        ArgumentNullException.ThrowIfNull(layout);
        // Ensures the project folders exist before the JSON path inside them is probed.
        layout.EnsureProjectDirectories();
        // Load upgrades a v1 file only in memory, so the raw text is checked for the v2 marker:
        // without it the upgraded profile is written back (Revision unchanged), otherwise only the
        // Markdown copy is regenerated. A corrupt or unknown file throws from Load instead of
        // being replaced.
        var path = BuildJsonPath(layout); if (File.Exists(path)) { var p = Load(layout); if (!File.ReadAllText(path).Contains("daltalor-agent-soul/v2", StringComparison.Ordinal)) Write(layout, p); else EnsureMarkdown(layout, p); return p; }
        // A fresh profile gets the default preset traits, both influences set to "none" at
        // strength 0, and revision 1, which is the lowest value Validate accepts.
        var profile = Create(DefaultPreset.Id, DefaultLanguage.Id, DefaultPreset.Traits, DefaultArchitect.Id, 0, DefaultArtStyle.Id, 0, 1); Write(layout, profile); return profile;
    }

    /// <summary>
    /// Throws if the JSON file is missing, unreadable or fails validation; it never creates
    /// anything.
    /// </summary>
    public static AgentSoulProfile Load(ProjectLayout layout)
    {
        // A JSON literal null deserializes to null, which is turned into InvalidDataException
        // instead of being returned.
        var profile = JsonSerializer.Deserialize<AgentSoulProfile>(File.ReadAllText(BuildJsonPath(layout)), JsonOptions) ?? throw new InvalidDataException("Agent Soul profile is empty.");
        // A v1 file carries no design influences, so migration fills in the "none" architect and
        // art style at strength 0 and keeps the stored Revision and traits.
        if (profile.SchemaVersion == "daltalor-agent-soul/v1") profile = profile with { SchemaVersion = "daltalor-agent-soul/v2", ArchitectId = DefaultArchitect.Id, ArchitectName = DefaultArchitect.DisplayName, ArchitectInfluence = 0, ArtStyleId = DefaultArtStyle.Id, ArtStyleName = DefaultArtStyle.DisplayName, ArtStyleInfluence = 0 };
        // Validation runs after migration, so a v1 file passes only if its remaining fields are
        // valid under v2 rules.
        Validate(profile); return profile;
    }

    /// <summary>
    /// This overload always writes both influences as "none" at strength 0, so calling it on a
    /// profile with an active influence produces a changed profile with a new revision.
    /// </summary>
    public static AgentSoulProfile Save(ProjectLayout layout, string profileId, string languageId, AgentSoulTraits traits) =>
        Save(layout, profileId, languageId, traits, DefaultArchitect.Id, 0, DefaultArtStyle.Id, 0);

    /// <summary>
    /// Returns either the unchanged existing profile or a newly written one; callers can tell them
    /// apart by Revision.
    /// </summary>
    public static AgentSoulProfile Save(ProjectLayout layout, string profileId, string languageId, AgentSoulTraits traits, string architectId, double architectInfluence, string artStyleId, double artStyleInfluence)
    {
        // Numeric inputs are range-checked before any catalog lookup or disk read, so bad values
        // fail without touching files.
        ArgumentNullException.ThrowIfNull(layout); ValidateTraits(traits); ValidateInfluence(architectInfluence, nameof(architectInfluence)); ValidateInfluence(artStyleInfluence, nameof(artStyleInfluence));
        // Matching ignores case, so "Custom" selects the "custom" preset; an unknown id throws
        // ArgumentException naming profileId.
        var preset = Presets.FirstOrDefault(item => item.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"Unknown Agent Soul profile '{profileId}'.", nameof(profileId));
        // Same case-insensitive matching as presets; the canonical id stored later comes from the
        // catalog, not from the argument.
        var language = Languages.FirstOrDefault(item => item.Id.Equals(languageId, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"Unknown Agent language '{languageId}'.", nameof(languageId));
        // Unknown architect or art style ids throw ArgumentException whose parameter name is "id".
        var architect = GetInfluence(Architects, architectId, "architect"); var art = GetInfluence(ArtStyles, artStyleId, "art style");
        // An existing but invalid profile makes Load throw here, so Save cannot overwrite a
        // corrupt file.
        var existing = File.Exists(BuildJsonPath(layout)) ? Load(layout) : null;
        // Ids are compared in canonical form and the influence doubles exactly. If nothing
        // differs, no JSON write happens and the revision stays put; only the Markdown copy is
        // refreshed.
        if (existing is not null && existing.ProfileId == preset.Id && existing.LanguageId == language.Id && existing.Traits == traits && existing.ArchitectId == architect.Id && existing.ArchitectInfluence.Equals(architectInfluence) && existing.ArtStyleId == art.Id && existing.ArtStyleInfluence.Equals(artStyleInfluence)) { EnsureMarkdown(layout, existing); return existing; }
        // The revision counts real changes: an existing revision 3 becomes 4, and a missing file
        // starts at 1.
        var profile = Create(preset.Id, language.Id, traits, architect.Id, architectInfluence, art.Id, artStyleInfluence, (existing?.Revision ?? 0) + 1); Write(layout, profile); return profile;
    }

    /// <summary>
    /// Unlike GetInfluence, an unknown id makes First throw InvalidOperationException instead of
    /// ArgumentException.
    /// </summary>
    public static AgentSoulPreset GetPreset(string id) => Presets.First(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Case-insensitive lookup that throws ArgumentException for unknown ids.
    /// </summary>
    public static AgentSoulDesignInfluence GetArchitect(string id) => GetInfluence(Architects, id, "architect");
    /// <summary>
    /// Case-insensitive lookup that throws ArgumentException for unknown ids.
    /// </summary>
    public static AgentSoulDesignInfluence GetArtStyle(string id) => GetInfluence(ArtStyles, id, "art style");

    /// <summary>
    /// Copies display names into the profile next to the ids. SchemaVersion is not set here, so
    /// Write's validation relies on the profile type's own default being the v2 value.
    /// </summary>
    private static AgentSoulProfile Create(string profileId, string languageId, AgentSoulTraits traits, string architectId, double architectInfluence, string artStyleId, double artStyleInfluence, long revision)
    {
        // Every lookup throws on an unknown id. Callers pass ids that were already resolved, or
        // defaults, so the values stored below are canonical.
        var preset = GetPreset(profileId); var language = Languages.First(item => item.Id.Equals(languageId, StringComparison.OrdinalIgnoreCase)); var arch = GetArchitect(architectId); var art = GetArtStyle(artStyleId);
        // UpdatedAtUtc is set at creation time in round-trip "O" format, so each new revision
        // records when it was made.
        return new()
        {
            Revision = revision,
            ProfileId = preset.Id,
            ProfileName = preset.DisplayName,
            LanguageId = language.Id,
            LanguageName = language.DisplayName,
            ArchitectId = arch.Id, ArchitectName = arch.DisplayName, ArchitectInfluence = architectInfluence,
            ArtStyleId = art.Id, ArtStyleName = art.DisplayName, ArtStyleInfluence = artStyleInfluence,
            UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Traits = traits
        };
    }

    /// <summary>
    /// Both Ensure and Save persist only through here, which keeps the JSON and its Markdown copy
    /// in step.
    /// </summary>
    private static void Write(ProjectLayout layout, AgentSoulProfile profile)
    {
        // Validating first means an invalid profile is never serialized.
        Validate(profile);
        // The path comes from the layout's project directory, so different projects never share a
        // profile file.
        var jsonPath = BuildJsonPath(layout);
        // GetDirectoryName cannot be null here, because the path always has a parent from
        // Path.Combine.
        Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
        // The JSON is replaced before the Markdown copy. If the Markdown write fails, the next
        // Ensure regenerates it from the saved JSON.
        WriteAtomically(jsonPath, JsonSerializer.Serialize(profile, JsonOptions));
        // The Markdown copy is always rebuilt from the profile just written, never edited on its
        // own.
        EnsureMarkdown(layout, profile);
    }

    /// <summary>
    /// Rewrites the Markdown file on every call, even if it already exists, so any manual edit to
    /// ACTIVE_SOUL.md is replaced by the profile's current state.
    /// </summary>
    private static void EnsureMarkdown(ProjectLayout layout, AgentSoulProfile profile)
    {
        // The directive text is looked up from the preset catalog instead of the stored profile,
        // so changing a preset's directive reaches existing projects at their next Ensure or Save.
        var preset = GetPreset(profile.ProfileId);
        // The leading v2 marker comment is written into the Markdown, and each value is printed
        // with two decimals, so an influence of 0.5 appears as "0.50".
        var content = new StringBuilder()
            .AppendLine("<!-- daltalor-agent-soul/v2 -->")
            .AppendLine("# Active Agent Soul")
            .AppendLine()
            .AppendLine($"- Profile: **{profile.ProfileName}** (`{profile.ProfileId}`)")
            .AppendLine($"- Agent language: **{profile.LanguageName}** (`{profile.LanguageId}`)")
            .AppendLine($"- Architect influence: **{profile.ArchitectName}** (`{profile.ArchitectId}`), strength `{profile.ArchitectInfluence:0.00}`")
            .AppendLine($"- Art/style influence: **{profile.ArtStyleName}** (`{profile.ArtStyleId}`), strength `{profile.ArtStyleInfluence:0.00}`")
            .AppendLine($"- Revision: `{profile.Revision}`")
            .AppendLine($"- Updated: `{profile.UpdatedAtUtc}`")
            .AppendLine()
            .AppendLine("## Behaviour directive")
            .AppendLine()
            .AppendLine(preset.Directive)
            .AppendLine()
            .AppendLine("Keep replies concise and human. Ask the shortest decisive question when clarification is required. The user's geometry vision remains authoritative.")
            .AppendLine()
            .AppendLine("## Behaviour values (0..1)")
            .AppendLine()
            .AppendLine($"- Initiative: {profile.Traits.Initiative:0.00}")
            .AppendLine($"- Clarification: {profile.Traits.Clarification:0.00}")
            .AppendLine($"- Planning depth: {profile.Traits.PlanningDepth:0.00}")
            .AppendLine($"- Creativity: {profile.Traits.Creativity:0.00}")
            .AppendLine($"- Artistic interpretation: {profile.Traits.ArtisticInterpretation:0.00}")
            .AppendLine($"- Critical review: {profile.Traits.CriticalReview:0.00}")
            .AppendLine($"- Response detail: {profile.Traits.ResponseDetail:0.00}")
            .AppendLine($"- Modularity preference: {profile.Traits.ModularityPreference:0.00} (0 = one Station, 1 = connected Station sequence)")
            .AppendLine()
            .AppendLine("## Design influence guidance")
            .AppendLine()
            .AppendLine(profile.ArchitectInfluence <= 0 || profile.ArchitectId == "none" ? "No named architect influence is active." : $"At strength {profile.ArchitectInfluence:0.00}, translate **{profile.ArchitectName}** into high-level design principles: {GetArchitect(profile.ArchitectId).Guidance}")
            .AppendLine(profile.ArtStyleInfluence <= 0 || profile.ArtStyleId == "none" ? "No named art/style influence is active." : $"At strength {profile.ArtStyleInfluence:0.00}, apply this **{profile.ArtStyleName}** direction: {GetArtStyle(profile.ArtStyleId).Guidance}")
            .AppendLine("When a design influence is active, translate it into two to four observable geometric decisions before editing: hierarchy/proportion, circulation or dataflow, curvature/section logic, repetition/variation, structural rhythm or envelope articulation. Do not satisfy a style by adding arbitrary decorative curves, random noise or unconnected gestures.")
            .AppendLine("Use strength proportionally: below 0.30 is a subtle accent, 0.30..0.69 is clearly legible while preserving the base design, and 0.70..1.00 may reorganize form and relationships but must keep the requested function, recognizable subject and technical validity. After activation, name the observable changes briefly and ask whether the visible result is right.")
            .AppendLine("Treat these as adjustable design influences, not an impersonation or a claim that the architect designed the result. The human's explicit project requirements always win.")
            .AppendLine()
            .AppendLine("For an optional rendering, ask whether the active architect/style influences should enter the image prompt. Do not assume they should. If the human gives no visual direction, default to a photorealistic architectural rendering while preserving the modeled geometry exactly.")
            .AppendLine()
            .AppendLine("## Non-negotiable boundary")
            .AppendLine()
            .AppendLine("This Soul changes communication and design preferences only. It never grants file, network, model or tool permissions and never bypasses confirmation, parser, compiler, reload, rollback or security gates.")
            .ToString();
        // Unlike the JSON, this path sits under the layout's root directory, outside the
        // per-project folder.
        var markdownPath = BuildMarkdownPath(layout);
        // The behavior folder may not exist yet, so it is created before the temporary file is
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(markdownPath)!);
        // Uses the same temp-and-rename approach as the JSON file.
        WriteAtomically(markdownPath, content);
    }

    /// <summary>
    /// Used on both load and write, so files on disk and profiles about to be saved follow the same
    /// rules.
    /// </summary>
    private static void Validate(AgentSoulProfile profile)
    {
        // The version is checked first, so a v1 profile that skipped migration is rejected before
        // its other fields are inspected.
        if (profile.SchemaVersion != "daltalor-agent-soul/v2") throw new InvalidDataException($"Unsupported Agent Soul schema '{profile.SchemaVersion}'.");
        // Revision 0 or any negative value is rejected; created profiles always start at 1.
        if (profile.Revision < 1) throw new InvalidDataException("Agent Soul revision must be positive.");
        // Called only to throw on an unknown preset id; the result is discarded.
        GetPreset(profile.ProfileId);
        // Wraps an unknown language in InvalidDataException so a bad stored value reports as bad
        // data.
        if (!Languages.Any(item => item.Id.Equals(profile.LanguageId, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException($"Unknown Agent Soul language '{profile.LanguageId}'.");
        // Influences and traits reuse the Save-time range checks, so a hand-edited file with a
        // strength of 1.5 fails to load.
        GetArchitect(profile.ArchitectId); GetArtStyle(profile.ArtStyleId); ValidateInfluence(profile.ArchitectInfluence, nameof(profile.ArchitectInfluence)); ValidateInfluence(profile.ArtStyleInfluence, nameof(profile.ArtStyleInfluence)); ValidateTraits(profile.Traits);
    }

    /// <summary>
    /// Checks all eight behaviour values with the same inclusive 0..1 rule.
    /// </summary>
    private static void ValidateTraits(AgentSoulTraits traits)
    {
        // Adding a trait to the record requires adding it to this array, or it goes unchecked.
        foreach (var value in new[] { traits.Initiative, traits.Clarification, traits.PlanningDepth, traits.Creativity, traits.ArtisticInterpretation, traits.CriticalReview, traits.ResponseDetail, traits.ModularityPreference })
        {
            // IsFinite is needed because NaN matches neither "< 0" nor "> 1" and would otherwise
            // pass; 0 and 1 themselves are allowed, 1.2 throws.
            if (!double.IsFinite(value) || value is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(traits), "Every Agent Soul value must be between 0 and 1.");
        }
    }

    /// <summary>
    /// The parameter name lets the exception point at the argument or property that failed.
    /// </summary>
    private static void ValidateInfluence(double value, string parameterName)
    {
        // Same inclusive 0..1 rule as traits, with NaN and infinity rejected by IsFinite.
        if (!double.IsFinite(value) || value is < 0 or > 1) throw new ArgumentOutOfRangeException(parameterName, "Every Agent Soul influence must be between 0 and 1.");
    }

    /// <summary>
    /// Shared lookup for both influence catalogs; kind only changes the wording of the error
    /// message.
    /// </summary>
    private static AgentSoulDesignInfluence GetInfluence(IReadOnlyList<AgentSoulDesignInfluence> options, string id, string kind) =>
        options.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"Unknown Agent Soul {kind} '{id}'.", nameof(id));

    /// <summary>
    /// Readers of path either see the previous file or the complete new content, never a partial
    /// write.
    /// </summary>
    private static void WriteAtomically(string path, string content)
    {
        // A new GUID in "N" form gives each write its own temporary name in the same directory, so
        // concurrent writers do not collide and the move stays within one folder.
        var temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
        // UTF-8 is written without a byte-order mark, so the files start directly with their
        // content.
        File.WriteAllText(temporaryPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // overwrite: true lets the rename replace an existing target in one step. If the process
        // stops before this line, the target is unchanged and the temp file is left behind.
        File.Move(temporaryPath, path, overwrite: true);
    }
}
