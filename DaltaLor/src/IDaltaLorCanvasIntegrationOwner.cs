/*
 * Lets canvas integration code report status text and error text back to its owner.
 */
using System.Text.Json;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using DaltaLor.Core;

namespace DaltaLor;

internal interface IDaltaLorCanvasIntegrationOwner
{
    void ReportCanvasIntegrationStatus(string status);
    void ReportCanvasIntegrationError(string error);
}
