/*
 * Reads a preset id, an agent language, eight 0..1 behaviour traits and two design influences with
 * their strengths, then hands them to AgentSoulProfileStore.Save and outputs a status line and the
 * Soul markdown path. When the component is added to a document, it schedules value lists and
 * sliders for every unconnected input and tags each with a marker so RemovedFromDocument can
 * delete them. Picking a new preset schedules writing that preset's traits into the sliders.
 * Moving a slider away from a non-custom preset schedules switching the profile list to "custom".
 * A changed save revision schedules a re-solve of every DaltaLorAgentStartV3Component, and two
 * flags keep at most one preset push and one refresh pending at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaLor.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

public sealed class DaltaLorSoulComponent : GH_Component, IDaltaLorAttachedLayoutProfile
{
    /// <summary>
    /// Marker joins this prefix with the instance GUID and the input index, and RemovedFromDocument
    /// matches on prefix plus GUID, so the two must stay in step.
    /// </summary>
    private const string MarkerPrefix = "DaltaLor soul-ui:";
    private const float ControlGap = 110f;
    /// <summary>
    /// True while a preset push to the sliders is queued, so repeated solves do not queue a second
    /// one.
    /// </summary>
    private bool _presetScheduled;
    private bool _agentStartRefreshScheduled;
    /// <summary>
    /// Starts at 0, so the first save that returns a non-zero revision schedules an agent-start
    /// refresh.
    /// </summary>
    private long _lastNotifiedRevision;
    /// <summary>
    /// Starts empty, so on the first solve in a document any non-custom preset counts as newly
    /// selected and its traits override the slider values.
    /// </summary>
    private string _lastProfileId = string.Empty;
    private string _status = "Efficient Specialist is the project default.";

    public DaltaLorSoulComponent()
        : base("Soul", "Soul", "Shape the agent's communication and design behaviour without changing any permission or safety gate.",
            "DaltaLor", "1 Start")
    {
    }
    public override Guid ComponentGuid => new("D26F7720-9213-4981-A254-9308B224A0D4");
    protected override System.Drawing.Bitmap Icon => DaltaLorIcons.Soul;
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    /// <summary>
    /// The attached default controls sit 110 units beside the component and the output panels 90
    /// units, both centred vertically.
    /// </summary>
    float IDaltaLorAttachedLayoutProfile.AttachedDefaultsHorizontalGap => ControlGap;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedPanelWidths => false;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedDefaultsVertically => true;
    float IDaltaLorAttachedLayoutProfile.AttachedOutputsHorizontalGap => 90f;
    bool IDaltaLorAttachedLayoutProfile.NormalizeAttachedOutputPanelWidths => true;
    bool IDaltaLorAttachedLayoutProfile.CenterAttachedOutputsVertically => true;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Companion controls and the guidance panel are created in the scheduled callback rather
        // than during the add itself.
        document.ScheduleSolution(1, scheduled =>
        {
            EnsureCompanions(scheduled);
            DaltaLorGuidance.EnsurePanel(this, scheduled, 3, "DaltaLor Erklärung & Status", 0, 1, 360f, 160f);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        DaltaLorGuidance.RemovePanel(this, document);
        // The trailing colon makes the match cover this exact instance GUID, so controls belonging
        // to another Soul component stay in place.
        string prefix = MarkerPrefix + InstanceGuid.ToString("D") + ":";
        // ToArray takes a snapshot first, because removing objects while enumerating
        // document.Objects would change the collection under the loop.
        foreach (IGH_DocumentObject item in document.Objects.Where(item => (item.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            document.RemoveObject(item, false);
        base.RemovedFromDocument(document);
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // Inputs 0 and 1 hold quoted ids from the companion value lists, and their defaults match
        // the items those lists preselect.
        p.AddTextParameter("Profile", "Profile", "Agent Soul preset. Editing a behaviour slider selects Custom.", GH_ParamAccess.item, "efficient_specialist");
        p.AddTextParameter("Agent Language", "Agent Language", "Language used by the project agent.", GH_ParamAccess.item, "de");
        // Inputs 2 to 9 must stay in the same order as the values array in SolveInstance, the
        // AgentSoulTraits constructor, the slider names in EnsureCompanions and the array in
        // SchedulePreset.
        p.AddNumberParameter("Initiative", "Initiative", "0 waits; 1 acts independently.", GH_ParamAccess.item, 0.82d);
        p.AddNumberParameter("Clarification", "Clarification", "0 assumes; 1 asks carefully.", GH_ParamAccess.item, 0.35d);
        p.AddNumberParameter("Planning Depth", "Planning", "0 implements quickly; 1 plans deeply.", GH_ParamAccess.item, 0.58d);
        p.AddNumberParameter("Creativity", "Creativity", "Creative interpretation strength.", GH_ParamAccess.item, 0.38d);
        p.AddNumberParameter("Artistic Interpretation", "Artistry", "Formal and artistic interpretation strength.", GH_ParamAccess.item, 0.25d);
        p.AddNumberParameter("Critical Review", "Critique", "How rigorously the agent challenges and reviews.", GH_ParamAccess.item, 0.58d);
        p.AddNumberParameter("Response Detail", "Detail", "0 very concise; 1 highly detailed.", GH_ParamAccess.item, 0.25d);
        p.AddNumberParameter("Modularity Preference", "Modularity", "0 prefers one Geometry Station; 1 prefers connected Station sequences.", GH_ParamAccess.item, 0.80d);
        p.AddTextParameter("Architect Influence", "Architect", "Optional architectural design influence; independent from the behaviour preset.", GH_ParamAccess.item, "none");
        p.AddNumberParameter("Architect Influence Strength", "Architect Strength", "0 ignores the selected architect; 1 makes the design principles strongly influential.", GH_ParamAccess.item, 0.00d);
        p.AddTextParameter("Art Style Influence", "Art Style", "Optional art/architecture style direction; independent from the behaviour preset.", GH_ParamAccess.item, "none");
        p.AddNumberParameter("Art Style Influence Strength", "Style Strength", "0 ignores the selected style; 1 makes it strongly influential.", GH_ParamAccess.item, 0.00d);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Active Soul", "Active Soul", "Active profile and revision.", GH_ParamAccess.item);
        p.AddTextParameter("Soul File", "Soul File", "Agent-readable active Soul markdown.", GH_ParamAccess.item);
        p.AddTextParameter("Status", "Status", "Current Soul status.", GH_ParamAccess.item);
        p.AddTextParameter("Explanation & Status", "Guide", "Purpose and safety boundary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Locals start at the registered defaults, so an input that yields no data keeps its
        // default value.
        string profileId = "efficient_specialist"; string language = "de";
        string architect = "none"; double architectStrength = 0; string art = "none"; double artStrength = 0;
        double[] values = { .82, .35, .58, .38, .25, .58, .25, .80 };
        da.GetData(0, ref profileId);
        da.GetData(1, ref language);
        // values[0] is read from input 2, and so on up to values[7] from input 9.
        for (int index = 0; index < values.Length; index++) da.GetData(index + 2, ref values[index]);
        da.GetData(10, ref architect); da.GetData(11, ref architectStrength);
        da.GetData(12, ref art); da.GetData(13, ref artStrength);

        GH_Document? document = OnPingDocument();
        // The lookup ignores case, and an unknown id falls back to DefaultPreset, while profileId
        // itself is passed to Save unchanged.
        AgentSoulPreset preset = AgentSoulProfileStore.Presets.FirstOrDefault(item => item.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase))
            ?? AgentSoulProfileStore.DefaultPreset;
        var traits = new AgentSoulTraits(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]);
        // The preset changed since the last solve, so its traits are saved right away, even before
        // the scheduled push has moved the sliders.
        if (document is not null && !_lastProfileId.Equals(preset.Id, StringComparison.OrdinalIgnoreCase) && preset.Id != "custom")
        {
            _lastProfileId = preset.Id;
            SchedulePreset(document, preset);
            traits = preset.Traits;
        }
        else if (document is not null && preset.Id != "custom" && !ApproximatelyEqual(preset.Traits, traits))
        {
            preset = AgentSoulProfileStore.GetPreset("custom");
            profileId = preset.Id;
            _lastProfileId = preset.Id;
            ScheduleProfileSelection(document, "custom");
        }

        // Without a layout nothing is saved: the outputs show the preset name, an empty path and a
        // hint to save the document.
        if (!SliderFamilyCanvasService.TryGetLayout(document, out var layout))
        {
            da.SetData(0, preset.DisplayName); da.SetData(1, string.Empty);
            da.SetData(2, "Save the Grasshopper document first."); da.SetData(3, Guide());
            Message = "Save document first";
            return;
        }
        try
        {
            var saved = AgentSoulProfileStore.Save(layout, profileId, language, traits, architect, architectStrength, art, artStrength);
            // A refresh is scheduled only when the revision changes, so re-solves that save the
            // same revision leave the agent-start components alone.
            if (document is not null && saved.Revision != _lastNotifiedRevision)
            {
                _lastNotifiedRevision = saved.Revision;
                ScheduleAgentStartRefresh(document);
            }
            _status = $"{saved.ProfileName} · {saved.LanguageName} · {saved.ArchitectName} {saved.ArchitectInfluence:0.00} · {saved.ArtStyleName} {saved.ArtStyleInfluence:0.00} · revision {saved.Revision}";
            da.SetData(0, _status);
            da.SetData(1, AgentSoulProfileStore.BuildMarkdownPath(layout));
            da.SetData(2, _status); da.SetData(3, Guide());
            Message = saved.ProfileName;
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or System.IO.InvalidDataException)
        {
            _status = ex.Message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            da.SetData(0, preset.DisplayName); da.SetData(1, string.Empty);
            da.SetData(2, _status); da.SetData(3, Guide());
            Message = "Soul error";
        }
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
    }

    private void EnsureCompanions(GH_Document document)
    {
        // A control is created only for an unconnected input, so reloading or manual wiring never
        // adds duplicates. Item expressions are wrapped in quotes so each list outputs its id as
        // text.
        if (Params.Input[0].SourceCount == 0)
        {
            var profiles = new GH_ValueList { Name = "Soul Profile", NickName = "Soul Profile", Description = Marker(0), ListMode = GH_ValueListMode.DropDown };
            profiles.ListItems.Clear();
            foreach (AgentSoulPreset item in AgentSoulProfileStore.Presets) profiles.ListItems.Add(new GH_ValueListItem(item.DisplayName, "\"" + item.Id + "\"") { Selected = item.Id == "efficient_specialist" });
            Add(document, 0, profiles);
        }
        if (Params.Input[1].SourceCount == 0)
        {
            var lists = new GH_ValueList { Name = "Agent Language", NickName = "Agent Language", Description = Marker(1), ListMode = GH_ValueListMode.DropDown };
            lists.ListItems.Clear();
            foreach (AgentSoulLanguage language in AgentSoulProfileStore.Languages) lists.ListItems.Add(new GH_ValueListItem(language.DisplayName, "\"" + language.Id + "\"") { Selected = language.Id == "de" });
            Add(document, 1, lists);
        }
        // Slider start values come from DefaultPreset's traits, not from the registered parameter
        // defaults.
        AgentSoulTraits defaults = AgentSoulProfileStore.DefaultPreset.Traits;
        double[] numeric = { defaults.Initiative, defaults.Clarification, defaults.PlanningDepth, defaults.Creativity, defaults.ArtisticInterpretation, defaults.CriticalReview, defaults.ResponseDetail, defaults.ModularityPreference };
        // These names follow the same input order, 2 to 9, as the numeric array above.
        string[] names = { "Initiative", "Clarification", "Planning", "Creativity", "Artistry", "Critique", "Response Detail", "Modularity" };
        for (int index = 0; index < numeric.Length; index++) EnsureSlider(document, index + 2, names[index], numeric[index]);
        EnsureInfluenceList(document, 10, "Architect", AgentSoulProfileStore.Architects);
        EnsureSlider(document, 11, "Architect Strength", 0.00d);
        EnsureInfluenceList(document, 12, "Art Style", AgentSoulProfileStore.ArtStyles);
        EnsureSlider(document, 13, "Style Strength", 0.00d);
    }

    private void EnsureInfluenceList(GH_Document document, int input, string name, IReadOnlyList<AgentSoulDesignInfluence> options)
    {
        // An input that already has any source keeps it, and no list is added.
        if (Params.Input[input].SourceCount > 0) return;
        var list = new GH_ValueList { Name = name, NickName = name, Description = Marker(input), ListMode = GH_ValueListMode.DropDown };
        list.ListItems.Clear();
        foreach (AgentSoulDesignInfluence option in options)
            list.ListItems.Add(new GH_ValueListItem(option.DisplayName, "\"" + option.Id + "\"") { Selected = option.Id == "none" });
        Add(document, input, list);
    }

    private void EnsureSlider(GH_Document document, int input, string name, double value)
    {
        if (Params.Input[input].SourceCount > 0) return;
        var slider = new GH_NumberSlider { Name = name, NickName = name, Description = Marker(input) };
        // FixDomain runs after the 0..1 range is set, so the value set next lies inside that range
        // with two decimals.
        slider.Slider.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Float;
        slider.Slider.DecimalPlaces = 2;
        slider.Slider.Minimum = 0m;
        slider.Slider.Maximum = 1m;
        slider.Slider.FixDomain();
        slider.SetSliderValue((decimal)value);
        slider.Slider.FixValue();
        Add(document, input, slider);
    }

    private void Add(GH_Document document, int input, IGH_Param source)
    {
        source.CreateAttributes();
        document.AddObject(source, false, int.MaxValue);
        Params.Input[input].AddSource(source);
        // Layout is scheduled once for each added control, so one EnsureCompanions pass can
        // request it several times.
        DaltaLorCanvasLayout.ScheduleAttachedDefaultsLayout(this, document);
    }

    private void SchedulePreset(GH_Document document, AgentSoulPreset preset)
    {
        if (_presetScheduled) return;
        _presetScheduled = true;
        document.ScheduleSolution(1, _ =>
        {
            // The flag is cleared first, so a preset change made while this callback runs can
            // schedule a new push.
            _presetScheduled = false;
            var values = new[] { preset.Traits.Initiative, preset.Traits.Clarification, preset.Traits.PlanningDepth, preset.Traits.Creativity, preset.Traits.ArtisticInterpretation, preset.Traits.CriticalReview, preset.Traits.ResponseDetail, preset.Traits.ModularityPreference };
            // Each trait input is updated only through its first slider source, and inputs fed by
            // anything else are skipped.
            for (int index = 0; index < values.Length; index++)
                if (Params.Input[index + 2].Sources.OfType<GH_NumberSlider>().FirstOrDefault() is { } slider)
                {
                    slider.SetSliderValue((decimal)values[index]);
                    slider.Slider.FixValue();
                    // The sliders and this component are expired so the next solve reads the
                    // preset's values. Those values then match the preset, so the custom branch is
                    // not triggered.
                    slider.ExpireSolution(false);
                }
            ExpireSolution(false);
        });
    }

    private void ScheduleProfileSelection(GH_Document document, string profileId)
    {
        document.ScheduleSolution(1, _ =>
        {
            // If the profile input is not fed by a value list, the selection is left unchanged.
            if (Params.Input[0].Sources.OfType<GH_ValueList>().FirstOrDefault() is not { } list) return;
            foreach (GH_ValueListItem item in list.ListItems)
                item.Selected = item.Expression.Equals("\"" + profileId + "\"", StringComparison.OrdinalIgnoreCase);
            list.ExpireSolution(false);
            ExpireSolution(false);
        });
    }

    private void ScheduleAgentStartRefresh(GH_Document document)
    {
        if (_agentStartRefreshScheduled) return;
        _agentStartRefreshScheduled = true;
        document.ScheduleSolution(1, _ =>
        {
            _agentStartRefreshScheduled = false;
            // Every agent-start component in the document is expired, not only ones connected to
            // this component.
            foreach (DaltaLorAgentStartV3Component component in document.Objects.OfType<DaltaLorAgentStartV3Component>())
                component.ExpireSolution(false);
        });
    }

    /// <summary>
    /// The tolerance of 0.005 is half a two-decimal slider step: 0.58 and 0.584 count as equal,
    /// while 0.58 and 0.59 do not.
    /// </summary>
    private static bool ApproximatelyEqual(AgentSoulTraits a, AgentSoulTraits b) =>
        new[] { Math.Abs(a.Initiative - b.Initiative), Math.Abs(a.Clarification - b.Clarification),
            Math.Abs(a.PlanningDepth - b.PlanningDepth), Math.Abs(a.Creativity - b.Creativity),
            Math.Abs(a.ArtisticInterpretation - b.ArtisticInterpretation), Math.Abs(a.CriticalReview - b.CriticalReview),
            Math.Abs(a.ResponseDetail - b.ResponseDetail), Math.Abs(a.ModularityPreference - b.ModularityPreference) }.All(delta => delta < .005d);

    /// <summary>
    /// Example: "DaltaLor soul-ui:d26f…:3" marks the control on input 3. RemovedFromDocument
    /// relies on this exact format.
    /// </summary>
    private string Marker(int index) => $"{MarkerPrefix}{InstanceGuid:D}:{index}";

    /// <summary>
    /// This fixed text goes to the Guide output on every path through SolveInstance.
    /// </summary>
    private static string Guide() =>
        "Soul sets the agent's language and working character. Presets update the 0..1 behaviour sliders; manually editing a behaviour slider switches to Custom. Architect and Art Style are independent influences with their own 0..1 strength. When active for geometry, the agent must express them through a few observable proportional, spatial, structural or curvature decisions—not decorative noise—and explain the visible changes briefly. It asks separately whether they should influence a rendering. Soul never changes permissions, costs, network access or DaltaLor safety gates.";
}
