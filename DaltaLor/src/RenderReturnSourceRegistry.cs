/*
 * Keeps per-document session state for authorized image source folders and publishes the current
 * folder list to the project's render-return capabilities. The state lives in a
 * ConditionalWeakTable keyed by the Grasshopper document, so it lasts only as long as that
 * document object. The component menu adds one item that authorizes a folder through a picker,
 * validation and a Yes/No prompt, and another that revokes the session; each action republishes
 * the list.
 */
using System.Windows.Forms;
using DaltaLor.Core;
using Grasshopper.Kernel;

namespace DaltaLor;

internal static class RenderReturnSourceRegistry
{
    /// <summary>
    /// Entries are created lazily by GetOrCreateValue and removed when the document is collected or
    /// when Revoke runs.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GH_Document, RenderReturnSession> States =
        new();

    public static IReadOnlyList<string> Get(GH_Document? document)
    {
        if (document is null)
        {
            return Array.Empty<string>();
        }

        // A document without a file path passes an empty string to the session rather than null.
        return States.GetOrCreateValue(document).ForDocument(document.FilePath ?? string.Empty);
    }

    public static void Publish(GH_Document? document, ProjectLayout layout)
        => RenderReturnContract.WriteCapabilities(layout, Get(document));

    /// <summary>Re-publishes the document's current folder list when it belongs to a saved project.</summary>
    public static void RefreshPublished(GH_Document? document)
    {
        if (SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout)) Publish(document, layout);
    }

    public static void AddMenu(ToolStripDropDown menu, GH_Component owner)
    {
        var authorize = new ToolStripMenuItem("Authorize image output folder for this session");
        authorize.Click += (_, _) =>
        {
            GH_Document? document = owner.OnPingDocument();
            // Without a layout there is nowhere to publish, so the user is asked to save first and
            // nothing changes.
            if (document is null || !SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout))
            {
                MessageBox.Show("Save this Grasshopper document first.", "DaltaLor");
                return;
            }

            using var dialog = new FolderBrowserDialog
            {
                Description =
                    "Select the image tool's SOURCE output folder, NOT the project's rendering/results destination. The agent should name the exact source folder.",
                ShowNewFolderButton = false
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                // Validation runs before the prompt, so the user approves the path returned by
                // ValidateSourceSelection rather than the raw dialog path.
                string source = RenderReturnContract.ValidateSourceSelection(layout, dialog.SelectedPath);
                DialogResult answer = MessageBox.Show(
                    RenderReturnContract.SourceApprovalMessage(layout, source),
                    "DaltaLor image return",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                {
                    return;
                }

                // Get runs first so that the session exists and has been given the current file
                // path through ForDocument before authorization.
                Get(document);
                States.GetOrCreateValue(document).AuthorizeFromHumanUi(document.FilePath, source);
                Publish(document, layout);
                // Expiring the owner's solution makes Grasshopper recompute it with the new folder
                // list.
                owner.ExpireSolution(true);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                MessageBox.Show(ex.Message, "DaltaLor image return");
            }
        };
        menu.Items.Add(authorize);

        var revoke = new ToolStripMenuItem("Revoke session image output folders");
        revoke.Click += (_, _) =>
        {
            GH_Document? document = owner.OnPingDocument();
            if (document is null)
            {
                return;
            }

            // Removing the entry discards every folder authorized for this document; Publish then
            // reads a freshly created session.
            States.Remove(document);
            if (SliderFamilyCanvasService.TryGetLayout(document, out ProjectLayout layout))
            {
                Publish(document, layout);
            }
        };
        menu.Items.Add(revoke);
    }
}
