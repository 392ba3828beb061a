// Stands in for the WinUI XAML compiler (Microsoft.UI.Xaml.Markup.Compiler, passes 1 and 2), which runs only
// on Windows. Fed the .xaml files of the WinUI build as AdditionalFiles (XamlCompiler.targets), it emits for
// each x:Class what that compiler declares, whatever the sources hold, so a member declared twice fails here
// as on Windows: `partial class X : <root element type>, IComponentConnector`, a field for each x:Name outside
// templates, _contentLoaded, InitializeComponent() (Application.LoadComponent of the ms-appx:/// address, then
// FindName for each field and += for each event handler the XAML names), Connect and GetBindingConnector and,
// for the ApplicationDefinition, Main (unless DISABLE_XAML_GENERATED_MAIN). XBF, x:Bind (its Bindings
// member), x:Load and the XamlTypeInfo provider are not made; handlers inside templates are not wired (no
// connection ids without XBF).
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace XamlCompiler
{
    [Generator(LanguageNames.CSharp)]
    public sealed class XamlCodeGenerator : IIncrementalGenerator
    {
        const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly string[] DefaultNamespaces =
        {
            "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives",
            "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Media.Imaging",
            "Microsoft.UI.Xaml.Media.Media3D", "Microsoft.UI.Xaml.Shapes", "Microsoft.UI.Xaml.Documents",
            "Microsoft.UI.Xaml.Input", "Microsoft.UI.Xaml.Navigation", "Microsoft.UI.Xaml.Data",
            "Microsoft.UI.Xaml.Markup", "Microsoft.UI.Xaml.Automation",
        };

        // Markup extensions written as elements: the XAML parser's own, no type behind them.
        static readonly HashSet<string> Intrinsics = new HashSet<string> { "StaticResource", "ThemeResource", "CustomResource" };

        static readonly DiagnosticDescriptor Skipped = new DiagnosticDescriptor("XAMLC001",
            "XAML file skipped", "{0}: skipped, {1}", "XamlCompiler", DiagnosticSeverity.Warning, true);
        static readonly DiagnosticDescriptor Unresolved = new DiagnosticDescriptor("XAMLC002",
            "XAML element type not found", "{0}: type of <{1}> not found, {2}", "XamlCompiler", DiagnosticSeverity.Warning, true);
        static readonly DiagnosticDescriptor NoHandler = new DiagnosticDescriptor("XAMLC003",
            "Event handler not found", "{0}: {1} has no method '{2}' for the event {3}", "XamlCompiler", DiagnosticSeverity.Error, true);
        static readonly DiagnosticDescriptor NotWired = new DiagnosticDescriptor("XAMLC004",
            "Event handler not wired", "{0}: handler '{1}' for {2} is not wired ({3})", "XamlCompiler", DiagnosticSeverity.Warning, true);

        static readonly SymbolDisplayFormat Fq = SymbolDisplayFormat.FullyQualifiedFormat;

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Combine(context.AnalyzerConfigOptionsProvider)
                .Select((pair, ct) =>
                {
                    var options = pair.Right.GetOptions(pair.Left);
                    options.TryGetValue("build_metadata.AdditionalFiles.XamlcKind", out var kind);
                    if (string.IsNullOrEmpty(kind)) return null;
                    options.TryGetValue("build_metadata.AdditionalFiles.XamlcPath", out var appx);
                    return new XamlInput(pair.Left.Path, kind, appx, pair.Left.GetText(ct)?.ToString());
                })
                .Where(f => f != null)
                .Collect();

            context.RegisterSourceOutput(files.Combine(context.CompilationProvider).Combine(context.ParseOptionsProvider),
                (spc, source) => Execute(spc, source.Left.Left, source.Left.Right, source.Right));
        }

        sealed class XamlInput
        {
            public readonly string Path, Kind, AppxPath, Text;
            public XamlInput(string path, string kind, string appxPath, string text)
            { Path = path; Kind = kind; AppxPath = appxPath; Text = text; }
        }

        static void Execute(SourceProductionContext spc, ImmutableArray<XamlInput> files, Compilation compilation, ParseOptions parseOptions)
        {
            var done = new HashSet<string>();
            foreach (var file in files.OrderBy(f => f.Path, StringComparer.Ordinal))
            {
                spc.CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    new FileEmitter(spc, compilation, parseOptions, file, done).Run();
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    spc.ReportDiagnostic(Diagnostic.Create(Skipped, Location.None, file.Path, ex.GetType().Name + ": " + ex.Message));
                }
            }
        }

        // How generated code reaches an element after LoadComponent: `this`, a field, or a local made from its parent.
        sealed class Access
        {
            public string Name;
            public ITypeSymbol Type;
            public Access Parent;
            public Func<string, string> Build;
        }

        sealed class FieldInfo
        {
            public string Name, Modifier;
            public INamedTypeSymbol Type;
        }

        sealed class FileEmitter
        {
            readonly SourceProductionContext spc;
            readonly Compilation compilation;
            readonly ParseOptions parseOptions;
            readonly XamlInput file;
            readonly HashSet<string> done;
            INamedTypeSymbol cls, baseToEmit;
            bool rootIsWindow, rootIsApp;
            readonly List<FieldInfo> fields = new List<FieldInfo>();
            readonly List<string> hookups = new List<string>();
            int locals;

            public FileEmitter(SourceProductionContext spc, Compilation compilation, ParseOptions parseOptions, XamlInput file, HashSet<string> done)
            {
                this.spc = spc; this.compilation = compilation; this.parseOptions = parseOptions; this.file = file; this.done = done;
            }

            void Report(DiagnosticDescriptor d, IXmlLineInfo at, params object[] args)
            {
                var line = at != null && at.HasLineInfo() ? at.LineNumber - 1 : 0;
                var col = at != null && at.HasLineInfo() ? Math.Max(0, at.LinePosition - 1) : 0;
                var pos = new LinePosition(line, col);
                var all = new object[] { System.IO.Path.GetFileName(file.Path) }.Concat(args).ToArray();
                spc.ReportDiagnostic(Diagnostic.Create(d, Location.Create(file.Path, default(TextSpan), new LinePositionSpan(pos, pos)), all));
            }

            public void Run()
            {
                if (file.Text == null) { Report(Skipped, null, "the file cannot be read"); return; }
                XDocument doc;
                try { doc = XDocument.Parse(file.Text, LoadOptions.SetLineInfo); }
                catch (XmlException ex) { Report(Skipped, null, "not well-formed XML: " + ex.Message); return; }
                var root = doc.Root;
                var xclass = (string)root.Attribute(XName.Get("Class", XamlNs));
                if (string.IsNullOrWhiteSpace(xclass)) return;
                xclass = xclass.Trim();

                cls = compilation.GetTypeByMetadataName(xclass);
                if (cls == null) { Report(Skipped, root, "x:Class " + xclass + " is not in the compilation"); return; }
                // Like the compiler's .g.i.cs, the partial always takes the root element as base (a class whose
                // sources name another base fails with CS0263, one not declared partial with CS0260, as on Windows).
                var self = cls;
                baseToEmit = Resolve(root.Name);
                if (baseToEmit == null) Report(Unresolved, root, root.Name.LocalName, "the partial class names no base");
                else if (cls.BaseType?.SpecialType == SpecialType.System_Object) self = baseToEmit;
                rootIsWindow = DerivesFrom(self, "Microsoft.UI.Xaml.Window");
                rootIsApp = DerivesFrom(self, "Microsoft.UI.Xaml.Application");
                if (!rootIsWindow && !rootIsApp && !DerivesFrom(self, "Microsoft.UI.Xaml.DependencyObject"))
                { Report(Skipped, root, "x:Class " + xclass + " is not a WinUI class"); return; }
                if (cls.ContainingType != null || cls.IsGenericType || cls.TypeKind != TypeKind.Class)
                { Report(Skipped, root, "x:Class " + xclass + " is nested or generic"); return; }
                if (!done.Add(xclass)) { Report(Skipped, root, "another XAML file already has x:Class " + xclass); return; }

                Walk(root, self, new Access { Name = "this", Type = self }, false);

                var ns = cls.ContainingNamespace.IsGlobalNamespace ? null : cls.ContainingNamespace.ToDisplayString();
                var sb = new StringBuilder();
                sb.AppendLine("// <auto-generated/>");
                sb.AppendLine("// Made by stubs/XamlCompiler (stand-in for the WinUI XAML compiler) from " + AppxPath());
                sb.AppendLine("#pragma warning disable");
                if (ns != null) sb.Append("namespace ").AppendLine(ns).AppendLine("{");
                sb.Append("    partial class ").Append(cls.Name).Append(" : ");
                if (baseToEmit != null) sb.Append(baseToEmit.ToDisplayString(Fq)).Append(", ");
                sb.AppendLine("global::Microsoft.UI.Xaml.Markup.IComponentConnector").AppendLine("    {");
                foreach (var f in fields)
                {
                    sb.AppendLine("        [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"XamlCompiler.Stub\", \"1.0\")]");
                    sb.Append("        ").Append(f.Modifier).Append(' ').Append(f.Type.ToDisplayString(Fq)).Append(' ').Append(f.Name).AppendLine(";");
                }
                EmitInitializeComponent(sb);
                EmitConnector(sb);
                sb.AppendLine("    }");
                if (ns != null) sb.AppendLine("}");
                if (rootIsApp && file.Kind == "ApplicationDefinition") EmitMain(sb, ns);
                spc.AddSource(xclass + ".xamlc.g.cs", SourceText.From(sb.ToString(), Encoding.UTF8));
            }

            string AppxPath()
            {
                var p = string.IsNullOrEmpty(file.AppxPath) ? System.IO.Path.GetFileName(file.Path) : file.AppxPath;
                return "ms-appx:///" + p.Replace('\\', '/').TrimStart('/');
            }

            void EmitInitializeComponent(StringBuilder sb)
            {
                sb.AppendLine("        [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"XamlCompiler.Stub\", \"1.0\")]");
                sb.AppendLine("        private bool _contentLoaded;");
                sb.AppendLine("        [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"XamlCompiler.Stub\", \"1.0\")]");
                sb.AppendLine("        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]");
                sb.AppendLine("        public void InitializeComponent()");
                sb.AppendLine("        {");
                sb.AppendLine("            if (_contentLoaded)");
                sb.AppendLine("                return;");
                sb.AppendLine("            _contentLoaded = true;");
                sb.Append("            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"")
                  .Append(AppxPath()).AppendLine("\"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);");
                if (fields.Count > 0 && !rootIsApp)
                {
                    var scope = rootIsWindow ? "__scope" : "this";
                    if (rootIsWindow)
                        sb.AppendLine("            var __scope = (global::Microsoft.UI.Xaml.FrameworkElement)this.Content;");
                    foreach (var f in fields)
                        sb.Append("            this.").Append(f.Name).Append(" = (").Append(f.Type.ToDisplayString(Fq)).Append(")")
                          .Append(scope).Append(".FindName(\"").Append(f.Name).AppendLine("\");");
                }
                foreach (var h in hookups) sb.Append("            ").AppendLine(h);
                sb.AppendLine("        }");
            }

            // IComponentConnector as the compiler's .g.cs has it. Only XBF carries connection ids, and the stand-in
            // loads the XAML text, so no id ever reaches Connect: InitializeComponent sets the fields and handlers.
            void EmitConnector(StringBuilder sb)
            {
                sb.AppendLine("        [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"XamlCompiler.Stub\", \"1.0\")]");
                sb.AppendLine("        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]");
                sb.AppendLine("        public void Connect(int connectionId, object target)");
                sb.AppendLine("        {");
                sb.AppendLine("            this._contentLoaded = true;");
                sb.AppendLine("        }");
                sb.AppendLine("        [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"XamlCompiler.Stub\", \"1.0\")]");
                sb.AppendLine("        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]");
                sb.AppendLine("        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)");
                sb.AppendLine("        {");
                sb.AppendLine("            return null;");
                sb.AppendLine("        }");
            }

            void EmitMain(StringBuilder sb, string ns)
            {
                var symbols = parseOptions.PreprocessorSymbolNames;
                if (symbols.Contains("DISABLE_XAML_GENERATED_MAIN")) return;
                if (ns != null) sb.Append("namespace ").AppendLine(ns).AppendLine("{");
                sb.AppendLine("    [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"XamlCompiler.Stub\", \"1.0\")]");
                sb.AppendLine("    public static class Program");
                sb.AppendLine("    {");
                sb.AppendLine("        [global::System.Runtime.InteropServices.DllImport(\"Microsoft.ui.xaml.dll\")]");
                sb.AppendLine("        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]");
                sb.AppendLine("        private static extern void XamlCheckProcessRequirements();");
                sb.AppendLine("        [global::System.STAThreadAttribute]");
                sb.AppendLine("        static void Main(string[] args)");
                sb.AppendLine("        {");
                sb.AppendLine("            XamlCheckProcessRequirements();");
                sb.AppendLine("            global::WinRT.ComWrappersSupport.InitializeComWrappers();");
                sb.AppendLine("            global::Microsoft.UI.Xaml.Application.Start((p) =>");
                sb.AppendLine("            {");
                sb.AppendLine("                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
                sb.AppendLine("                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
                sb.Append("                new ").Append(cls.ToDisplayString(Fq)).AppendLine("();");
                sb.AppendLine("            });");
                sb.AppendLine("        }");
                sb.AppendLine("    }");
                if (ns != null) sb.AppendLine("}");
            }

            // Walks one element: its type (null where unknown), a C# expression reaching it after LoadComponent
            // (null where none can be had) and whether it lies inside a template (own name scope, no fields).
            void Walk(XElement e, INamedTypeSymbol type, Access access, bool inTemplate)
            {
                var name = (string)e.Attribute(XName.Get("Name", XamlNs));
                if (name == null && type != null && DerivesFrom(type, "Microsoft.UI.Xaml.FrameworkElement"))
                    name = (string)e.Attribute("Name");
                if (!string.IsNullOrWhiteSpace(name) && !inTemplate && e != e.Document.Root)
                {
                    name = name.Trim();
                    if (type == null) Report(Unresolved, e, e.Name.LocalName, "no field for x:Name " + name);
                    else access = AddField(e, name, type) ?? access;
                }

                foreach (var a in e.Attributes())
                {
                    if (a.IsNamespaceDeclaration || a.Name.NamespaceName.Length > 0 || a.Name.LocalName.Contains(".")) continue;
                    var value = a.Value.Trim();
                    if (value.Length == 0 || value.StartsWith("{")) continue;
                    var ev = type == null ? null : FindEvent(type, a.Name.LocalName);
                    if (ev == null) continue;
                    if (inTemplate) { Report(NotWired, a, value, ev.Name, "inside a template"); continue; }
                    if (access == null) { Report(NotWired, a, value, ev.Name, "the element cannot be reached from the root"); continue; }
                    var handler = FindMethod(cls, value);
                    if (handler == null) { Report(NoHandler, a, cls.Name, value, ev.Name); continue; }
                    hookups.Add(Typed(access, ev.ContainingType) + "." + ev.Name + " += " + (handler.IsStatic ? value : "this." + value) + ";");
                }

                var childTemplate = inTemplate || (type != null ? DerivesFrom(type, "Microsoft.UI.Xaml.FrameworkTemplate") : e.Name.LocalName.EndsWith("Template"));
                var hasText = e.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value));
                var content = new List<XElement>();
                foreach (var c in e.Elements())
                {
                    if (IsPropertyElement(c))
                    {
                        var parts = c.Name.LocalName.Split('.');
                        var owner = parts.Length == 2 ? Resolve(XName.Get(parts[0], c.Name.NamespaceName)) : null;
                        var items = c.Elements().ToList();
                        var hasPropText = c.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value));
                        for (int i = 0; i < items.Count; i++)
                        {
                            var ct = ResolveElement(items[i]);
                            var ca = hasPropText || owner == null ? null : MemberAccess(access, type, owner, parts[1], i, items.Count, ct);
                            Walk(items[i], ct, ca, childTemplate);
                        }
                    }
                    else content.Add(c);
                }
                var cp = type == null ? null : ContentPropertyName(type);
                for (int i = 0; i < content.Count; i++)
                {
                    var ct = ResolveElement(content[i]);
                    var ca = hasText || cp == null ? null : MemberAccess(access, type, type, cp, i, content.Count, ct);
                    Walk(content[i], ct, ca, childTemplate);
                }
            }

            static bool IsPropertyElement(XElement e) => e.Name.LocalName.Contains(".");

            // Every x:Name outside templates is a field, whatever the sources declare (a second declaration fails
            // with CS0102, as on Windows); a name given twice keeps its first element.
            Access AddField(XElement e, string name, INamedTypeSymbol type)
            {
                var known = fields.FirstOrDefault(f => f.Name == name);
                if (known == null)
                {
                    var mod = ((string)e.Attribute(XName.Get("FieldModifier", XamlNs)))?.Trim().ToLowerInvariant();
                    known = new FieldInfo { Name = name, Type = type, Modifier = mod == "public" || mod == "internal" || mod == "protected" ? mod : "private" };
                    fields.Add(known);
                }
                return new Access { Name = "this." + name, Type = known.Type };
            }

            // Reaches the i-th of n child elements set to property `prop` (declared on `owner`, or attached
            // through owner.Get<prop>) of the element reached by `parent`.
            Access MemberAccess(Access parent, INamedTypeSymbol parentType, INamedTypeSymbol owner, string prop, int i, int n, INamedTypeSymbol childType)
            {
                if (parent == null || parentType == null || childType == null) return null;
                Func<string, string> value;
                ITypeSymbol valueType;
                var p = DerivesFrom(parentType, owner) ? FindProperty(parentType, prop) : null;
                if (p != null && !p.IsStatic && p.GetMethod != null)
                {
                    value = pn => pn + "." + p.Name;
                    valueType = p.Type;
                    var declaring = p.ContainingType;
                    if (!Assignable(parent.Type, declaring)) value = pn => "((" + declaring.ToDisplayString(Fq) + ")" + pn + ")." + p.Name;
                }
                else
                {
                    var getter = owner.GetMembers("Get" + prop).OfType<IMethodSymbol>()
                        .FirstOrDefault(m => m.IsStatic && m.Parameters.Length == 1 && Assignable(parentType, m.Parameters[0].Type));
                    if (getter == null) return null;
                    value = pn => owner.ToDisplayString(Fq) + "." + getter.Name + "(" + pn + ")";
                    valueType = getter.ReturnType;
                }
                var cast = "(" + childType.ToDisplayString(Fq) + ")";
                var child = new Access { Parent = parent, Type = childType };
                var list = ListInterface(valueType);
                if (valueType.SpecialType != SpecialType.System_Object && Assignable(childType, valueType) || list == null)
                {
                    if (n != 1 || !(valueType.SpecialType == SpecialType.System_Object || Assignable(childType, valueType))) return null;
                    child.Build = pn => cast + value(pn);
                }
                else if (SymbolEqualityComparer.Default.Equals(list, valueType))
                    child.Build = pn => cast + value(pn) + "[" + i + "]";
                else
                    child.Build = pn => cast + "((" + list.ToDisplayString(Fq) + ")" + value(pn) + ")[" + i + "]";
                return child;
            }

            // The name of `a` in InitializeComponent, declaring locals along the way as needed.
            string Materialize(Access a)
            {
                if (a.Name != null) return a.Name;
                var parent = Materialize(a.Parent);
                a.Name = "__e" + (++locals);
                hookups.Add("var " + a.Name + " = " + a.Build(parent) + ";");
                return a.Name;
            }

            string Typed(Access a, INamedTypeSymbol type)
            {
                var name = Materialize(a);
                return Assignable(a.Type, type) ? name : "((" + type.ToDisplayString(Fq) + ")" + name + ")";
            }

            INamedTypeSymbol ListInterface(ITypeSymbol t)
            {
                var def = compilation.GetSpecialType(SpecialType.System_Collections_Generic_IList_T);
                if (t is INamedTypeSymbol nt && SymbolEqualityComparer.Default.Equals(nt.OriginalDefinition, def)) return nt;
                return t.AllInterfaces.FirstOrDefault(x => SymbolEqualityComparer.Default.Equals(x.OriginalDefinition, def));
            }

            bool Assignable(ITypeSymbol from, ITypeSymbol to)
            {
                var c = compilation.ClassifyCommonConversion(from, to);
                return c.IsIdentity || (c.IsImplicit && c.IsReference);
            }

            INamedTypeSymbol ResolveElement(XElement e)
            {
                var t = Resolve(e.Name);
                if (t == null && !IsPropertyElement(e) && e.Name.NamespaceName != XamlNs && !Intrinsics.Contains(e.Name.LocalName))
                    Report(Unresolved, e, e.Name.LocalName, "its names and handlers are left out");
                return t;
            }

            INamedTypeSymbol Resolve(XName xn)
            {
                var ns = xn.NamespaceName;
                var local = xn.LocalName;
                if (ns == PresentationNs)
                {
                    foreach (var d in DefaultNamespaces)
                    {
                        var t = compilation.GetTypeByMetadataName(d + "." + local);
                        if (t != null) return t;
                    }
                    return null;
                }
                string clr = null;
                if (ns.StartsWith("using:")) clr = ns.Substring(6);
                else if (ns.StartsWith("clr-namespace:")) clr = ns.Substring(14).Split(';')[0];
                if (clr == null) return null;
                clr = clr.Trim();
                return compilation.GetTypeByMetadataName(clr.Length == 0 ? local : clr + "." + local);
            }

            static string ContentPropertyName(INamedTypeSymbol type)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    foreach (var a in t.GetAttributes())
                    {
                        if (a.AttributeClass?.Name != "ContentPropertyAttribute") continue;
                        foreach (var na in a.NamedArguments)
                            if (na.Key == "Name" && na.Value.Value is string s) return s;
                        if (a.ConstructorArguments.Length == 1 && a.ConstructorArguments[0].Value is string s2) return s2;
                    }
                    if (t.ToDisplayString() == "Microsoft.UI.Xaml.Window") return "Content";
                }
                return null;
            }

            static IEventSymbol FindEvent(INamedTypeSymbol type, string name)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    var ev = t.GetMembers(name).OfType<IEventSymbol>().FirstOrDefault(x => !x.IsStatic);
                    if (ev != null) return ev;
                }
                return null;
            }

            static IPropertySymbol FindProperty(INamedTypeSymbol type, string name)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    var p = t.GetMembers(name).OfType<IPropertySymbol>().FirstOrDefault(x => !x.IsIndexer);
                    if (p != null) return p;
                }
                return null;
            }

            static IMethodSymbol FindMethod(INamedTypeSymbol type, string name)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    var m = t.GetMembers(name).OfType<IMethodSymbol>()
                        .FirstOrDefault(x => x.MethodKind == MethodKind.Ordinary && (SymbolEqualityComparer.Default.Equals(t, type) || x.DeclaredAccessibility != Accessibility.Private));
                    if (m != null) return m;
                }
                return null;
            }

            static bool DerivesFrom(INamedTypeSymbol type, string fullName)
            {
                for (var t = type; t != null; t = t.BaseType)
                    if (t.ToDisplayString() == fullName) return true;
                return false;
            }

            static bool DerivesFrom(INamedTypeSymbol type, INamedTypeSymbol baseType)
            {
                for (var t = type; t != null; t = t.BaseType)
                    if (SymbolEqualityComparer.Default.Equals(t, baseType)) return true;
                return false;
            }
        }
    }
}
