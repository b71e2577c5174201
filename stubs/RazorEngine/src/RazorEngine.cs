// Stand-in for RazorEngine (package not served here): the template service, its configuration,
// reference resolvers and encoded strings as the web engine calls them. Templates are compiled
// and rendered by RazorLight; a configured base template type is given to each template as its
// @inherits directive, closed over the model type, after RazorEngine's default namespaces (System,
// System.Collections.Generic, System.Linq) as @using lines.
using System.Reflection;
using Microsoft.AspNetCore.Html;
using Microsoft.CodeAnalysis;
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorLight;
using RazorLight.Razor;

namespace RazorEngine.Text
{
    public interface IEncodedString : IHtmlContent
    {
        string ToEncodedString();
    }

    /// <summary>Written to the page as it is, without HTML encoding.</summary>
    public class RawString(string value) : IEncodedString
    {
        public string ToEncodedString() => value;

        public override string ToString() => value;

        public void WriteTo(TextWriter writer, System.Text.Encodings.Web.HtmlEncoder encoder) => writer.Write(value);
    }
}

namespace RazorEngine.Compilation
{
    public class TypeContext
    {
        public Type? ModelType { get; set; }
    }

    public class CompilerReference(string file)
    {
        public string File { get; } = file;

        public static CompilerReference From(string file) => new(file);

        public static CompilerReference From(Assembly assembly) => new(assembly.Location);
    }
}

namespace RazorEngine.Compilation.ReferenceResolver
{
    public interface IReferenceResolver
    {
        IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference>? includeAssemblies = null);
    }

    /// <summary>Every assembly loaded in this process that has a file, and the ones given.</summary>
    public class UseCurrentAssembliesReferenceResolver : IReferenceResolver
    {
        public IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference>? includeAssemblies = null) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !x.IsDynamic && !string.IsNullOrEmpty(x.Location))
                .Select(CompilerReference.From)
                .Concat(includeAssemblies ?? []);
    }
}

namespace RazorEngine.Configuration
{
    public interface ITemplateServiceConfiguration
    {
        Type? BaseTemplateType { get; }

        IReferenceResolver? ReferenceResolver { get; }
    }

    public class TemplateServiceConfiguration : ITemplateServiceConfiguration
    {
        public Type? BaseTemplateType { get; set; }

        public IReferenceResolver? ReferenceResolver { get; set; }
    }
}

namespace RazorEngine.Templating
{
    /// <summary>The base of every template: a RazorLight page with the model typed.</summary>
    public abstract class TemplateBase<T> : TemplatePage<T>
    {
    }

    public interface IRazorEngineService
    {
        void Compile(string templateSource, string key, Type? modelType = null);

        string Run(string key, Type? modelType = null, object? model = null);

        string RunCompile(string templateSource, string key, Type? modelType = null, object? model = null);
    }

    public static class RazorEngineService
    {
        public static IRazorEngineService Create(ITemplateServiceConfiguration configuration) => new RazorLightService(configuration);
    }

    /// <summary>The templates by key, as RazorLight's project.</summary>
    internal class MemoryProject : RazorLightProject
    {
        public readonly Dictionary<string, string> Templates = [];

        public override Task<RazorLightProjectItem> GetItemAsync(string templateKey) =>
            Task.FromResult<RazorLightProjectItem>(new TextSourceRazorProjectItem(templateKey, Templates.GetValueOrDefault(templateKey) ?? ""));

        public override Task<IEnumerable<RazorLightProjectItem>> GetImportsAsync(string templateKey) =>
            Task.FromResult(Enumerable.Empty<RazorLightProjectItem>());
    }

    internal class RazorLightService(ITemplateServiceConfiguration configuration) : IRazorEngineService
    {
        private readonly MemoryProject _project = new();

        private RazorLightEngine? _engine;

        /// <summary>Built at the first compile, with the references the resolver gives then.</summary>
        private RazorLightEngine Engine => _engine ??= new RazorLightEngineBuilder()
            .UseProject(_project)
            .UseMemoryCachingProvider()
            // RazorLight reads the operating assembly's attributes: the server's entry assembly carries
            // a WPF one (AssemblyAssociatedContentFile) that can't load off Windows, so this assembly is
            // used; the program's assemblies come from the resolver below.
            .SetOperatingAssembly(typeof(RazorLightService).Assembly)
            .AddMetadataReferences((configuration.ReferenceResolver ?? new UseCurrentAssembliesReferenceResolver())
                .GetReferences(new TypeContext())
                .Select(x => x.File).Distinct()
                .Select(x => (MetadataReference)MetadataReference.CreateFromFile(x)).ToArray())
            .Build();

        private static string TypeName(Type type) => type.IsGenericType
            ? $"{type.FullName![..type.FullName!.IndexOf('`')]}<{string.Join(", ", type.GetGenericArguments().Select(TypeName))}>"
            : type.FullName!.Replace('+', '.');

        public void Compile(string templateSource, string key, Type? modelType = null)
        {
            _project.Templates[key] = "@using System\n@using System.Collections.Generic\n@using System.Linq\n"
                + (configuration.BaseTemplateType is { } baseType
                    ? $"@inherits {TypeName(baseType.MakeGenericType(modelType ?? typeof(object)))}\n{templateSource}"
                    : templateSource);
            Engine.CompileTemplateAsync(key).GetAwaiter().GetResult();
        }

        public string Run(string key, Type? modelType = null, object? model = null)
        {
            var page = Engine.CompileTemplateAsync(key).GetAwaiter().GetResult();
            return Engine.RenderTemplateAsync(page, model).GetAwaiter().GetResult();
        }

        public string RunCompile(string templateSource, string key, Type? modelType = null, object? model = null)
        {
            Compile(templateSource, key, modelType);
            return Run(key, modelType, model);
        }
    }
}
