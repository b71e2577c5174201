/*
 * Defines the typed configuration contract and an abstract base that stores the section name given
 * at construction. IConfiguration<T> supplies the untyped LoadAll of IConfiguration by default,
 * boxing each typed value to object under the same key.
 */
namespace ObmeLor.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

public interface IConfiguration<T>: IConfiguration
{
    public string[] Sections();
     
    public T Load(bool useCache = true);
    Dictionary<string, object> IConfiguration.LoadAll(IEnumerable<string> sections)
    {
        return LoadAll(sections).ToDictionary(
            x => x.Key,
            x => (object)x.Value
        );
    }

    public Dictionary<string, T> LoadAll(IEnumerable<string> sections = null);

    public void Save(T obj);

    public void SaveAll(Dictionary<string, T> objs, bool reset = false);
    
    public void Delete(Action<Exception> callback = null);
}

public abstract class Configuration<T> : IConfiguration<T>
{
    public string Section { get; }
    /// <summary>
    /// Section is fixed for the instance's lifetime, and the empty string serves as the default
    /// section.
    /// </summary>
    public Configuration(string section = "")
    {
        Section = section;
    }
    public abstract string[] Sections();
    public abstract Dictionary<string, T> LoadAll(IEnumerable<string> sections = null);

    public abstract T Load(bool useCache = true);

    public abstract void Save(T obj);
    public abstract void SaveAll(Dictionary<string, T> objs, bool reset = false);
    public abstract void Delete(Action<Exception> callback);
}
