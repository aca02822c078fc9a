/*
 * Puts a Grasshopper document back into a captured canvas state and wraps two such states as an
 * undoable step. CanvasHostState.Restore reconciles the document's object set against the captured
 * entries. It then reapplies nicknames, presentation, preview visibility, pivots and optional
 * serialized control state, rebuilds input wires, reapplies parameter wire display and expires
 * solutions. CanvasHostStateUndoAction keeps a before and an after state for one document and
 * restores one or the other on undo or redo, followed by a completion callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using DaltaLor.Core;

namespace DaltaLor
{
    internal static partial class GrasshopperCanvasPlanExecutor
    {
        private sealed partial record CanvasHostState
        {
            /// <summary>
            /// The order is required: objects must be in the document before their properties and
            /// wires are restored, and solutions are expired only after everything is in place.
            /// </summary>
            internal void Restore(GH_Document document)
            {
                // Membership is by reference identity, so objects that override Equals cannot be
                // confused with each other.
                var targetObjects = new HashSet<object>(Objects.Select(entry => entry.Object), ReferenceEqualityComparer.Instance);
                // ToArray snapshots the removal list, because removing objects while enumerating
                // document.Objects would change the collection being read.
                foreach (var removing in document.Objects.Where(candidate => !targetObjects.Contains(candidate)).ToArray())
                {
                    document.RemoveObject(removing, false);
                }
                foreach (var entry in Objects)
                {
                    if (!document.Objects.Contains(entry.Object)) document.AddObject(entry.Object, false, int.MaxValue);
                }
                foreach (var entry in Objects)
                {
                    entry.Object.NickName = entry.NickName;
                    if (entry.Object is DaltaLorAgentStartV3Component agent && entry.Presentation != null)
                        agent.SetPresentation(entry.Presentation);
                    if (entry.Object is DaltaLorStationComponent station)
                    {
                        station.Presentation = entry.Presentation;
                        station.ManualPresentationManaged = entry.ManualPresentationManaged;
                        station.ManualPresentationInterfaceSha = entry.ManualPresentationInterfaceSha;
                    }
                    if (entry.Object is IGH_PreviewObject previewObject && entry.PreviewHidden is bool hidden) previewObject.Hidden = hidden;
                    // An object that was removed and re-added may have no attributes, so they are
                    // created before the pivot is set.
                    if (entry.Object.Attributes == null) entry.Object.CreateAttributes();
                    entry.Object.Attributes.Pivot = entry.Pivot;
                    entry.Object.Attributes.ExpireLayout();
                    // Only entries with a captured binary payload go on to be re-read from a
                    // chunk.
                    if (entry.SafeControlPayload == null) continue;
                    var chunk = new GH_LooseChunk("DaltaLorCanvasPlanRollback");
                    chunk.Deserialize_Binary(entry.SafeControlPayload);
                    // A false return from Read aborts the restore with an exception naming the
                    // control.
                    if (!entry.Object.Read(chunk)) throw new InvalidOperationException("Grasshopper refused to restore Canvas control '" + entry.Object.NickName + "'.");
                    // Read can replace the attributes or the stored position, so the captured
                    // pivot is applied again afterwards.
                    if (entry.Object.Attributes == null) entry.Object.CreateAttributes();
                    entry.Object.Attributes.Pivot = entry.Pivot;
                    entry.Object.Attributes.ExpireLayout();
                }
                // Compares each input's current sources with the captured wires ordered by
                // SourceOrder. An input that already matches in count and order is left untouched.
                // Otherwise it is cleared and rebuilt, so current sources B,A against expected A,B
                // are rebuilt as A,B.
                foreach (var input in GrasshopperCanvasMirrorCapture.EnumerateInputParameters(Objects.Select(entry => entry.Object)).ToArray())
                {
                    var expected = Wires.Where(wire => ReferenceEquals(wire.Destination, input)).OrderBy(wire => wire.SourceOrder).ToArray();
                    if (input.Sources.Count == expected.Length
                        && input.Sources.Select((source, index) => ReferenceEquals(source, expected[index].Source)).All(value => value))
                    {
                        continue;
                    }
                    input.RemoveAllSources();
                    input.ClearProxySources();
                    foreach (var wire in expected) wire.Destination.AddSource(wire.Source, wire.SourceOrder);
                }
                foreach (var (parameter, wireDisplay, previewHidden) in ParameterPresentation)
                {
                    parameter.WireDisplay = wireDisplay;
                    if (parameter is IGH_PreviewObject preview && previewHidden is bool hidden)
                        preview.Hidden = hidden;
                }
                // Every restored active object is expired so the document recomputes from the
                // restored state.
                foreach (var component in Objects.Select(entry => entry.Object).OfType<IGH_ActiveObject>()) component.ExpireSolution(false);
            }

            /// <summary>
            /// Six control and annotation types qualify: number slider, boolean toggle, value list,
            /// panel, group and scribble.
            /// </summary>
            private static bool IsSafeControl(IGH_DocumentObject documentObject) => documentObject is GH_NumberSlider or GH_BooleanToggle or GH_ValueList or GH_Panel or GH_Group or GH_Scribble;

            /// <summary>
            /// Produces the bytes that Restore deserializes, using the same chunk name, and throws
            /// if Grasshopper refuses to write the object.
            /// </summary>
            private static byte[] SerializeDocumentObject(IGH_DocumentObject documentObject)
            {
                var chunk = new GH_LooseChunk("DaltaLorCanvasPlanRollback");
                if (!documentObject.Write(chunk)) throw new InvalidOperationException("Grasshopper refused to capture Canvas object '" + documentObject.NickName + "'.");
                return chunk.Serialize_Binary();
            }
        }

        /// <summary>
        /// Undo entry holding full before and after canvas states for a single document.
        /// </summary>
        private sealed class CanvasHostStateUndoAction : GH_UndoAction
        {
            private readonly GH_Document _document;
            private readonly CanvasHostState _before;
            private readonly CanvasHostState _after;
            private readonly Action _completed;

            internal CanvasHostStateUndoAction(
                GH_Document document,
                CanvasHostState before,
                CanvasHostState after,
                Action completed)
            {
                _document = document;
                _before = before;
                _after = after;
                _completed = completed;
            }

            /// <summary>
            /// Reports that undoing or redoing this action invalidates the solution.
            /// </summary>
            public override bool ExpiresSolution => true;

            protected override void Internal_Undo(GH_Document document)
            {
                // Throws GH_UndoException when undo is asked for on a document other than the one
                // captured.
                if (!ReferenceEquals(document, _document)) throw new GH_UndoException("Canvas plan belongs to another Grasshopper document.");
                _before.Restore(document);
                // The callback runs after both undo and redo, only once the state has been
                // restored.
                _completed();
            }

            protected override void Internal_Redo(GH_Document document)
            {
                if (!ReferenceEquals(document, _document)) throw new GH_UndoException("Canvas plan belongs to another Grasshopper document.");
                _after.Restore(document);
                _completed();
            }
        }
    }
}
