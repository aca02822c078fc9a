/*
 * Supplies Grasshopper with the assembly's identity through GH_AssemblyInfo overrides: display
 * name, logo, a one-line description, a fixed Guid, author fields and version text, each returned
 * as a constant or a shared icon.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace DaltaLor;

public sealed class DaltaLorInfo : GH_AssemblyInfo
{
    public override string Name => "DaltaLor";

    public override Bitmap? Icon => DaltaLorIcons.Logo;

    public override string Description =>
        "Universal file-defined stations for Grasshopper.";

    public override Guid Id => new("361D095E-357C-4BB5-BC8D-C99F013BCB70");

    public override string AuthorName => "DaltaLor experiment";

    public override string AuthorContact => string.Empty;

    public override string Version => "2.40.2";
}
