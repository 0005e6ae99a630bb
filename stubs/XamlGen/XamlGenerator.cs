// Stand-in for the phone SDK's markup compile: for each .xaml with an x:Class it emits the partial
// class with an internal field for each x:Name and InitializeComponent(), which loads the .xaml
// through Application.LoadComponent and then sets each field from FindName.
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

[Generator]
public class XamlGenerator : IIncrementalGenerator
{
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    static readonly string[] Defaults = { "System.Windows.Controls", "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Shapes", "System.Windows" };

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider.Where(f => f.Path.EndsWith(".xaml")).Collect().Combine(context.CompilationProvider);
        context.RegisterSourceOutput(files, (output, pair) =>
        {
            foreach (var file in pair.Left)
            {
                var root = XElement.Parse(file.GetText().ToString());
                var cls = (string)root.Attribute(X + "Class");
                if (cls == null) continue;
                var named = root.Descendants().Where(e => e.Attribute(X + "Name") != null && !e.Ancestors().Any(a => a.Name.LocalName == "DataTemplate"))
                    .Select(e => (Name: e.Attribute(X + "Name").Value, Type: "global::" + TypeOf(e.Name, pair.Right))).ToList();
                var name = Path.GetFileName(file.Path);
                var code = new StringBuilder();
                code.AppendLine($"namespace {cls.Substring(0, cls.LastIndexOf('.'))}\n{{\n    partial class {cls.Substring(cls.LastIndexOf('.') + 1)}\n    {{");
                foreach (var n in named) code.AppendLine($"        internal {n.Type} {n.Name};");
                // The InitializeComponent emitted here keeps no loaded flag, so a second call
                // loads the markup again, whereas the SDK's generated method returns at once after
                // its first call.
                code.AppendLine("        public void InitializeComponent()\n        {");
                code.AppendLine($"            global::System.Windows.Application.LoadComponent(this, new global::System.Uri(\"/{pair.Right.AssemblyName};component/{name}\", global::System.UriKind.Relative));");
                foreach (var n in named) code.AppendLine($"            {n.Name} = ({n.Type})FindName(\"{n.Name}\");");
                code.AppendLine("        }\n    }\n}");
                output.AddSource(name + ".g.cs", code.ToString());
            }
        });
    }

    static string TypeOf(XName name, Compilation compilation)
    {
        var ns = name.NamespaceName;
        var spaces = ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : Defaults;
        return spaces.Select(s => s + "." + name.LocalName).FirstOrDefault(n => compilation.GetTypeByMetadataName(n) != null) ?? "System.Object";
    }
}
