/*
 * Compiles C# script text with the Roslyn scripting API, keeps its diagnostics, then runs methods
 * of a class declared in the script through reflection. One RoslynPad host and the static
 * compilation references are built once on a background task and shared by all documents. Compile
 * must run first; GetClassType then emits the script once, loads it and creates one instance that
 * later calls reuse. Execute copies Properties into that instance's public properties, invokes a
 * method and copies values back on success; RunCustomModule chains these steps for a data model.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ObmeLor.Clients;
using ObmeLor.Core;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting.Hosting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using Microsoft.CodeAnalysis.Text;
using RoslynPad.Roslyn;

namespace ObmeLor.Scripting
{
    public class ScriptDocument : INotifyPropertyChanged
    {
        private string? _result;

        

        private bool? compiled = null;

        private object obj;
        private Type type;

        public List<Diagnostic> Diagnostics { get; } = new List<Diagnostic>();

        /// <summary>
        /// Shared build task; once it has finished, _host holds the same host the task returned.
        /// </summary>
        private static System.Threading.Tasks.Task<RoslynPad.Roslyn.RoslynHost>? _hostTask = null;
        private static RoslynPad.Roslyn.RoslynHost _host;

        
        public ScriptDocument(string text)
        {
            // Reading Host blocks until the shared host is built, so the first document waits for
            // the build and later ones reuse it; CompilationReferences is assigned by then.
            if (Host == null)
                Initialize();
            Text = text;
            Properties = new List<ScriptProperty>();
        }

        
        /// <summary>
        /// A new Host is expensive. Use the singleton Host to get on with life.
        /// </summary>
        public static RoslynPad.Roslyn.RoslynHost Host => _host ?? InitializeHost().Result;

        
        #region References & Assemblies

        /// <summary>
        /// References given to every script compilation, assigned during the host build from
        /// DefaultAssemblies and the application-folder DLLs.
        /// </summary>
        private static IEnumerable<MetadataReference> CompilationReferences;
        /// <summary>
        /// Seeded in the static constructor, then extended during the host build with each assembly
        /// that contributes a BaseObject subclass.
        /// </summary>
        public static FluentList<Assembly> DefaultAssemblies { get; }

        static ScriptDocument()
        {
            // Reflected once from Roslyn's Compilation; if the method cannot be found, type
            // initialization fails with the thrown exception.
            HasSubmissionResult = (typeof(Compilation).GetMethod("HasSubmissionResult", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                                          ?? throw new NullReferenceException());

            // Puts each member on its own line for FormatObject, whose output Compile parses into
            // diagnostics.
            PrintOptions = new PrintOptions { MemberDisplayFormat = MemberDisplayFormat.SeparateLines };

            DefaultAssemblies = new FluentList<Assembly>()
                .Add(typeof(object).Assembly)
                .Add(typeof(Regex).Assembly)
                .Add(typeof(System.Collections.Generic.List<>).Assembly)
                .Add(typeof(System.Linq.Enumerable).Assembly)
                .Add(typeof(System.Drawing.Bitmap).Assembly)
                .Add(typeof(System.Linq.Expressions.Expression).Assembly)
                .Add(typeof(System.Data.DataTable).Assembly)
                .Add(typeof(GitService).Assembly)
                ;
        }

        
        /// <summary>
        /// Set by Compile; GetClassType relies on it being non-null.
        /// </summary>
        public Script<object>? Script { get; private set; }

        private string _text = "";

        public string Text
        {
            get { return _text; }
            set { SetProperty(ref _text, value); }
        }


        public DocumentId Id { get; set; }

        /// <summary>
        /// Holds the joined diagnostic text after a failed Compile and null otherwise; changes
        /// raise PropertyChanged.
        /// </summary>
        public string? Result
        {
            get { return _result; }
            private set { SetProperty(ref _result, value); }
        }

        
        #endregion

        
        #region Internal Utility

        private static MethodInfo HasSubmissionResult { get; }

        private static PrintOptions PrintOptions { get; }

        /// <summary>
        /// Named values exchanged with the script instance by Execute; names match
        /// case-sensitively.
        /// </summary>
        public List<ScriptProperty> Properties { get; }

        
        private static System.Threading.Tasks.Task<RoslynPad.Roslyn.RoslynHost> InitializeHost()
        {
            // The task is created only once; later calls return that same task, finished or not.
            if (_hostTask == null)
                _hostTask = System.Threading.Tasks.Task.Run(() =>
                {
                    using (new Profiler(true, "ScriptDocument"))
                    {
                        var assemblies = new HashSet<Assembly>();

                        // Keeps non-generic classes derived from BaseObject whose assembly has a
                        // real file behind it; Module.FullyQualifiedName is "<Unknown>" for
                        // assemblies loaded from memory, so those are left out.
                        var types = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(), x => {
                            if (x.IsClass && !x.IsGenericType && x.IsSubclassOf(typeof(BaseObject))) {
                                var module = x.Assembly.Modules.FirstOrDefault();
                                if (module != null && !module.FullyQualifiedName.Equals("<Unknown>")) {
                                    assemblies.Add(x.Assembly);
                                    return true;
                                }
                            }
                            return false;
                        });

                        DefaultAssemblies.AddRange(assemblies);

                        // Each DLL in the refs subfolder becomes a reference for the host only;
                        // Directory.GetFiles throws if that folder is absent, and the failure
                        // surfaces from the task when Host is read.
                        var refs = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "refs"), "*.dll")
                            .Select(x => MetadataReference.CreateFromFile(x))
                            .ToArray();

                        // Application-folder DLLs, minus those whose lower-cased file name starts
                        // with one of the listed prefixes, are referenced by both the host and
                        // compilations.
                        var scriptref = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Where(
                            x =>
                            !Path.GetFileName(x).ToLower().StartsWith("gsdll") &&
                            !Path.GetFileName(x).ToLower().StartsWith("pdfium") &&
                            !Path.GetFileName(x).ToLower().StartsWith("ikvm-native") &&
                            !Path.GetFileName(x).ToLower().StartsWith("sqlite.interop") &&
                            !Path.GetFileName(x).ToLower().StartsWith("microsoft.codeanalysis"));

                        // The host sees the refs folder, the application DLLs and the BaseObject
                        // types, while compilations get DefaultAssemblies in place of the refs
                        // folder.
                        var hostReferences = RoslynHostReferences.NamespaceDefault.With(refs, null, null, scriptref, types);

                        CompilationReferences = RoslynHostReferences.NamespaceDefault.With(
                            null, null, DefaultAssemblies, scriptref, types).GetReferences(null);


                        _host = new RoslynPad.Roslyn.RoslynHost(DefaultAssemblies.ToArray(), hostReferences);

                        return _host;
                    }

                });
            return _hostTask;
        }

        /// <summary>
        /// Starts the background build without waiting for it.
        /// </summary>
        public static void Initialize()
        {
            if (_hostTask == null)
                InitializeHost();
        }

        
        private static ScriptOptions AddTrustedPlatformAssemblies(ScriptOptions options)
        {
            // The runtime publishes its trusted assemblies as one string of paths joined by the
            // platform path separator; when it is absent or empty the options are returned
            // unchanged.
            string trustedAssemblies = (string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!;
            if (string.IsNullOrWhiteSpace(trustedAssemblies))
                return options;

            var paths = trustedAssemblies.Split(Path.PathSeparator); 

            return options.AddReferences(paths.Select(p => MetadataReference.CreateFromFile(p)));
        }


        

        
        #endregion 
        

        public bool Compile()
        {
            // Clearing compiled makes the next GetClassType emit and load the new script instead
            // of returning the previous class.
            Result = null;
            compiled = null;


            var options = AddTrustedPlatformAssemblies(ScriptOptions.Default);

            // Options combine the runtime's assemblies, the shared compilation references, the
            // host's default imports and a fixed set of namespaces.
            Script = CSharpScript.Create(
                Text,
                options: options
                        .AddReferences(CompilationReferences)
                        .AddImports(Host.DefaultImports)
                        .AddImports(
                        [
                            "System",
                            "System.Net",
                            "System.Net.Http",
                            "System.Net.Http.Headers",
                            "System.Globalization"
                        ])
                );

            var compilation = Script.GetCompilation();
            var hasResultType = (bool)HasSubmissionResult.Invoke(compilation, null)!;
            

            var diagnostics = Script.Compile();

            Diagnostics.Clear();

            // Every diagnostic, warnings included, is formatted and only entries starting with
            // CSDiagnostic( are kept; a first line of the form CSDiagnostic(text) { is reduced to
            // text.
            foreach (var diagnostic in diagnostics)
            {
                var str = FormatObject(diagnostic);
                if (str.StartsWith("CSDiagnostic("))
                {
                    string message = str.Split(new string[] { Environment.NewLine }, StringSplitOptions.None).First().Replace("CSDiagnostic(", "").Replace(") {", "");
                    Diagnostics.Add(new Diagnostic(diagnostic.Severity, message));
                }
            }

            // Only errors fail the compile, but Result then lists every kept diagnostic, warnings
            // included, one per line; with warnings alone Compile returns true and Result stays
            // null.
            if (Diagnostics.Any(x => x.Severity == DiagnosticSeverity.Error))
            {
                var error = new List<string>();
                foreach (var diagnostic in Diagnostics)
                {
                    error.Add(diagnostic.Contents);
                }
                Result = string.Join(Environment.NewLine, error);
                return false; // failure
            }

            
            return true; // success
        }

        
        public void SetValue(string name, object value)
        {
            // The first property with exactly this name is overwritten, otherwise a new one is
            // appended, so names stay unique as long as only SetValue adds them.
            var prop = Properties.FirstOrDefault(x => x.Name.Equals(name));
            if (prop == null) Properties.Add(new ScriptProperty(name, value));
            else prop.Value = value;
        }

        
        public object?  GetValue(string name, object? defaultvalue = null)
        {
            var prop = Properties.FirstOrDefault(x => x.Name.Equals(name));
            // The default is used only when the name is absent; a stored null is returned as null.
            return prop == null ? defaultvalue : prop.Value;
        }

        
        /// <summary>
        /// compiled is a tri-state cache: null means not yet attempted, false means the emit failed
        /// or no class matched, true means an instance exists. Only the first call after Compile
        /// uses className; later calls return the cached type whatever name they pass.
        /// </summary>
        public Type? GetClassType(string className = "Module") {

            if (compiled == null) {
                compiled = false;
                var compilation = Script!.GetCompilation();

                using (var memoryStream = new MemoryStream())
                {
                    // Emit writes the whole submission assembly to memory; on failure nothing is
                    // loaded and type is returned as it was.
                    var results = compilation.Emit(memoryStream);

                    if (results.Success)
                    {
                        var assembly = System.Reflection.Assembly.Load(memoryStream.ToArray());
                        // Matches on the simple type name only, ignoring namespace and nesting,
                        // and takes the first match.
                        type = assembly.GetTypes().Where(x => x.Name.Equals(className)).FirstOrDefault();
                        if (type != null) {
                            // Needs a public parameterless constructor; the instance is kept in
                            // obj and reused by every later Execute.
                            obj = Activator.CreateInstance(type);
                            compiled = true;
                        }
                    }
                }
            }

            return type;
        }

        
        public object? GetObject(string className = "Module")
        {
            GetClassType(className);
            // Null when no class could be loaded.
            return obj;
        }

        public MethodInfo? GetMethod(string className = "Module", string methodName = "Execute")
        {
            var type = GetClassType(className);
            if (compiled == true && type != null){
                // Type.GetMethod finds public methods only and throws AmbiguousMatchException when
                // the name is overloaded.
                return type.GetMethod(methodName);
            }
            return null;
        }

        /// <summary>
        /// Returns defaultResult when the class or method cannot be found, so a method the script
        /// leaves out is not an error. Exceptions from the invoked method propagate, wrapped by
        /// reflection.
        /// </summary>
        public bool Execute(string classname = "Module", string methodname = "Execute", object[]? parameters = null, bool defaultResult = false)
        {
            bool executeResult = defaultResult;
            var type = GetClassType(classname);
            var obj = GetObject(classname);
            var method = GetMethod(classname, methodname);
            if (compiled == true && type != null && method != null) {
                // Pushes each stored value into a same-named public property of the instance;
                // names with no matching property are ignored.
                foreach (var property in Properties)
                {
                    var prop = type.GetProperty(property.Name);
                    prop?.SetValue(obj, property.Value);
                }


                // A bool return decides success, with a null result read as false; any other
                // return type counts as success.
                if (method.ReturnType == typeof(bool))
                    executeResult = (bool)(method.Invoke(obj, parameters ?? Array.Empty<object?>()) ?? false);
                else
                {
                    method.Invoke(obj, parameters ?? Array.Empty<object?>());
                    executeResult = true;
                }
                
                // Values are read back only on success, so a method returning false leaves
                // Properties as they were before the call.
                if (executeResult)
                {
                    foreach (var property in Properties)
                    {
                        var prop = type.GetProperty(property.Name);
                        if (prop != null)
                            property.Value = prop.GetValue(obj);
                    }
                }
            }
            return executeResult;
        }


        #region Format Utilities

        private static string FormatException(Exception ex)
        {
            return CSharpObjectFormatter.Instance.FormatException(ex);
        }

        private static string FormatObject(object o)
        {
            return CSharpObjectFormatter.Instance.FormatObject(o, PrintOptions);
        }

        #endregion

        
        /// <summary>
        /// Severity plus the message text Compile extracted from Roslyn's formatted diagnostic.
        /// </summary>
        public class Diagnostic
        {
            public Diagnostic(DiagnosticSeverity severity, string contents)
            {
                Severity = severity;
                Contents = contents;
            }
            public DiagnosticSeverity Severity { get; }
            public string Contents { get; }
        }

        #region Property Changed Notification
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Notifies only when the value actually changes; the caller's member name becomes the
        /// property name, so Text and Result raise events under their own names.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Runs a script's Module class against a data model in a fixed order: BeforeLoad,
        /// CheckTables, loading the model, then Execute, whose result is returned. Throws
        /// CompileException when compilation reports errors.
        /// </summary>
        public static bool RunCustomModule(
            DataModel model,
            Dictionary<string, object[]> selected, 
            string code)
        {
            var script = new ScriptDocument(code);
            if (!script.Compile()) 
                throw new CompileException(); // Compile Error
            // Stored before any Execute so every call copies them into the Module's Data and Model
            // properties, when it declares them.
            script.SetValue("Data", selected); 
            script.SetValue("Model", model);
            script.Execute("Module", "BeforeLoad");
            var tableNames = model.DefaultTableNames.ToList();
            // CheckTables receives the same list instance that LoadModel then loads, so the script
            // can add or remove table names in place; the results of BeforeLoad and CheckTables
            // are ignored.
            script.Execute("Module", "CheckTables", [tableNames]);
            model.LoadModel(tableNames);
            return script.Execute("Module", "Execute");
        }
    }
}
