/*
 * Inserts a hidden Boolean relay between a station's inputs and the history buttons that drive
 * them. An input qualifies when its only source is a button whose description holds this station's
 * prefix plus a save_state or restore_state role. For each such input a relay is added, wired from
 * the button and made the input's only source.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace DaltaLor;

/// <summary>Keep state buttons separate from run while preserving their existing lineage.</summary>
internal static class StationStateRelayWiring {
    internal static void Insert(GH_Component station, Action<IGH_DocumentObject> addObject) {
        string prefix = $"DaltaLor station-history-ui:{station.InstanceGuid:D}:";
        foreach (IGH_Param input in station.Params.Input) {
            // Once rewired, an input's source is the relay rather than a button, so a repeated
            // call skips it.
            if (input.SourceCount != 1 || input.Sources[0] is not GH_ButtonObject button || !(button.Description ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)) continue;
            string role = (button.Description ?? string.Empty)[prefix.Length..];
            if (!role.Equals("save_state", StringComparison.OrdinalIgnoreCase) && !role.Equals("restore_state", StringComparison.OrdinalIgnoreCase)) continue;
            // Throwing here leaves relays already inserted for earlier inputs in place.
            if (button.Locked) throw new InvalidOperationException("LAYOUT_LOCKED: a managed Station history button is locked; preserve it.");
            Param_Boolean relay = new() { Name = "Boolean Relay", NickName = "Bool", Description = prefix + role + ":relay", Access = GH_ParamAccess.item, WireDisplay = GH_ParamWireDisplay.hidden };
            addObject(relay);
            relay.AddSource(button);
            input.RemoveAllSources();
            input.AddSource(relay);
        }
    }
}
