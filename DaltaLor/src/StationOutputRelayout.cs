/*
 * Declares optional interfaces that canvas objects can implement: activating deferred placement on
 * a document, naming companion objects for a plan, configuring channel names, and a
 * workflow-bundle lifecycle that initializes from station markdown, finalizes placement, captures
 * a receipt and can roll back initialization.
 */
using Grasshopper;
using Grasshopper.Kernel;
using DaltaLor.Core;

namespace DaltaLor
{
    internal interface IDaltaLorDeferredCanvasPlacement
    {
        void ActivateDeferredCanvasPlacement(GH_Document document);
    }

    internal interface IDaltaLorPlanCompanionOwner
    {
        IEnumerable<IGH_DocumentObject> PlanCompanions(GH_Document document);
    }

    internal interface IDaltaLorWorkflowBundleStation
    {
        void InitializeFromWorkflowBundle(GH_Document document, string stationMarkdown);
        void FinalizeWorkflowBundlePlacement(GH_Document document);
        WorkflowBundleStationReceipt CaptureWorkflowBundleEvidence();
        void RollbackWorkflowBundleInitialization();
    }

    internal interface IDaltaLorSceneLayersConfigurable
    {
        void ConfigureChannels(IReadOnlyList<string> channelNames);
    }
}
