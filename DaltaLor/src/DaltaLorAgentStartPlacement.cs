/*
 * Places a V3 Agent Start component to the left of the first DaltaLor components dropped into a
 * Grasshopper document that has no Agent Start component. Initialize hooks the document server,
 * and Attach and Detach subscribe or remove the per-document handlers. Per-document flags live in
 * a weak table, so closed documents are not kept alive. ObjectsAdded filters each batch, and
 * ScheduleInsert defers the insertion to the next scheduled solution, where the conditions are
 * checked again against the finished document.
 */
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DaltaLor
{
    // The Agent Start component carries the right-hand onboarding panels, so a
    // newly added brain must not stack its own installation UI beside them.
    internal static class DaltaLorAgentStartPlacement
    {
        /// <summary>
        /// Horizontal distance from the anchor's left edge to the new component's pivot. With an
        /// anchor at Left 500, Top 200, the pivot lands at (-1180, 200).
        /// </summary>
        private const float StartOffsetX = 1680.0f;
        private static readonly ConditionalWeakTable<GH_Document, DocumentState> States =
            new ConditionalWeakTable<GH_Document, DocumentState>();
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            Instances.DocumentServer.DocumentAdded += DocumentAdded;
            Instances.DocumentServer.DocumentRemoved += DocumentRemoved;
            // Documents already open when Initialize runs are attached without suppression, so
            // their next DaltaLor drop can trigger placement at once.
            foreach (var document in Instances.DocumentServer.Cast<GH_Document>()) Attach(document, false);
        }

        private static void DocumentAdded(GH_DocumentServer sender, GH_Document document) => Attach(document, true);
        private static void DocumentRemoved(GH_DocumentServer sender, GH_Document document) => Detach(document);

        private static void Attach(GH_Document document, bool suppressUntilReady)
        {
            var state = States.GetOrCreateValue(document);
            // IsAttached keeps a document from getting a second pair of handlers, which would run
            // ObjectsAdded twice per batch.
            if (state.IsAttached) return;
            state.IsAttached = true;
            state.SuppressObjectAdded = suppressUntilReady;
            document.ObjectsAdded += ObjectsAdded;
            document.ContextChanged += ContextChanged;
            // A freshly added document stays suppressed until its first scheduled solution clears
            // the flag. If scheduling throws, the flag is cleared at once so placement is not
            // blocked for that document.
            if (suppressUntilReady)
            {
                try { document.ScheduleSolution(1, _ => state.SuppressObjectAdded = false); }
                catch { state.SuppressObjectAdded = false; }
            }
        }

        private static void Detach(GH_Document document)
        {
            if (!States.TryGetValue(document, out var state) || !state.IsAttached) return;
            document.ObjectsAdded -= ObjectsAdded;
            document.ContextChanged -= ContextChanged;
            state.IsAttached = false;
            // All flags are reset so a later Attach of the same document starts clean.
            state.IsScheduled = false;
            state.SuppressObjectAdded = false;
        }

        private static void ContextChanged(object sender, GH_DocContextEventArgs args)
        {
            if (!(sender is GH_Document document) || !States.TryGetValue(document, out var state)) return;
            // Loaded suppresses placement while objects are read in, and Open lifts it. Other
            // contexts leave the flag as it is.
            if (args.Context == GH_DocumentContext.Loaded) state.SuppressObjectAdded = true;
            else if (args.Context == GH_DocumentContext.Open) state.SuppressObjectAdded = false;
        }

        private static void ObjectsAdded(object sender, GH_DocObjectEventArgs args)
        {
            if (!(sender is GH_Document document)) return;
            if (States.TryGetValue(document, out var state) && state.SuppressObjectAdded) return;
            var addedComponents = args.Objects.OfType<GH_Component>().Where(IsDaltaLorComponent).ToArray();
            if (addedComponents.Length == 0) return;
            // No placement when the batch itself carries an Agent Start or the document already
            // holds any of the three Agent Start types.
            if (addedComponents.Any(IsAgentStart) || document.Objects.OfType<GH_Component>().Any(IsAgentStart)) return;
            // Ignore updater loads and paste batches. A paste with its source is
            // user-owned; a user paste without any originally expects exactly one
            // fresh copied component in the completed batch.
            var addedSet = addedComponents.ToHashSet();
            if (document.Objects.OfType<GH_Component>().Any(component => IsDaltaLorComponent(component) && !addedSet.Contains(component))) return;
            // The first DaltaLor component in the batch becomes the anchor the new component is
            // measured against.
            ScheduleInsert(document, addedComponents[0]);
        }

        private static void ScheduleInsert(GH_Document document, GH_Component anchor)
        {
            var state = States.GetOrCreateValue(document);
            // Several batches arriving before the next solution share one pending insertion.
            if (state.IsScheduled) return;
            state.IsScheduled = true;
            try
            {
                document.ScheduleSolution(1, scheduledDocument =>
                {
                    state.IsScheduled = false;
                    // Ungrouping may already have absorbed the first copy into an
                    // existing entry point. Inserting a parallel one is outside the
                    // user's intent and can leave two orchestrators for one host.
                    if (scheduledDocument.Objects.OfType<GH_Component>().Any(IsAgentStart)) return;
                    // The anchor may have been deleted or undone before the callback ran; without
                    // it there is no position to measure.
                    if (!scheduledDocument.Objects.Any(candidate => ReferenceEquals(candidate, anchor))) return;
                    if (anchor.Attributes == null) anchor.CreateAttributes();
                    // Layout is expired and redone so Bounds reflects the anchor's current
                    // position rather than a stale one.
                    anchor.Attributes.ExpireLayout();
                    anchor.Attributes.PerformLayout();
                    var bounds = anchor.Attributes.Bounds;
                    var start = new DaltaLorAgentStartV3Component();
                    start.CreateAttributes();
                    start.Attributes.Pivot = new PointF(bounds.Left - StartOffsetX, bounds.Top);
                    scheduledDocument.AddObject(start, false, int.MaxValue);
                });
            }
            catch
            {
                // The pending flag is cleared before rethrowing so a failed schedule does not
                // block every later insertion for this document.
                state.IsScheduled = false;
                throw;
            }
        }

        private static bool IsDaltaLorComponent(GH_Component component) =>
            string.Equals(component.Category, "DaltaLor", StringComparison.Ordinal);
        private static bool IsAgentStart(GH_Component component) => component is DaltaLorAgentStartComponent
            || component is DaltaLorAgentStartV2Component || component is DaltaLorAgentStartV3Component;

        private sealed class DocumentState
        {
            public bool IsAttached { get; set; }
            public bool IsScheduled { get; set; }
            public bool SuppressObjectAdded { get; set; }
        }
    }
}
