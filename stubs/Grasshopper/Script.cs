// Stand-in for Rhino 8's script components (C# Script, GhPython Script): they hold their code (saved with the document) but do not run it.
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Special
{
    public abstract class GH_ScriptStandIn : GH_Component
    {
        protected GH_ScriptStandIn(string name, string nickname) : base(name, nickname, "Script component (code is held, not run)", "Maths", "Script") { }
        protected abstract string HeldCode { get; }
        /// <summary>
        /// This stub registers no inputs or outputs, while the real script components come with
        /// default ones.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }
        public override bool Write(GH_IWriter writer) { writer.SetString("Code", HeldCode ?? string.Empty); return base.Write(writer); }
    }

    public sealed class ScriptSourceStandIn { public string ScriptCode { get; set; } }

    public class CSharpScriptComponent : GH_ScriptStandIn
    {
        public CSharpScriptComponent() : base("C# Script", "C#") { }
        public override Guid ComponentGuid => new Guid("A9A8EBD2-FFF5-4C44-A8F5-739736D129BA");
        public ScriptSourceStandIn ScriptSource { get; set; }
        protected override string HeldCode => ScriptSource?.ScriptCode;
    }

    public class GhPythonScriptComponent : GH_ScriptStandIn
    {
        public GhPythonScriptComponent() : base("GhPython Script", "Python") { }
        public override Guid ComponentGuid => new Guid("410755B1-224A-4C1E-A407-BF32FB45EA7E");
        public string Code { get; set; }
        protected override string HeldCode => Code;
    }
}
