/*
 * A Razor template base class whose helpers return WebUtils JSON text as RawString, so the engine
 * writes it without HTML encoding. The helpers produce JSON for a new entity of a type or for an
 * existing entity, and read or set one property, chosen by an expression, in an entity's JSON
 * text.
 */
using ObmeLor.Core;
using ObmeLor.Formatters;

using Newtonsoft.Json;
using RazorEngine.Templating;
using RazorEngine.Text;

using System;
using System.Linq.Expressions;

namespace PRSServer
{
    public abstract class WebTemplateBase<T> : TemplateBase<T>
    {
        
        public IEncodedString JSON<U>() where U : Entity, new()
        {
            return new RawString(WebUtils.CreateJSONEntity<U>());
        }

        public IEncodedString JSON<U>(U entity) where U : Entity
        {
            return new RawString(WebUtils.EntityToJSON(entity));
        }

        public IEncodedString Get<U>(string entity, Expression<Func<U, object>> expression) where U : Entity
        {
            return new RawString(WebUtils.JSONGetProperty<U>(entity, expression));
        }

        public IEncodedString Set<U>(string entity, Expression<Func<U, object>> expression, string value) where U : Entity
        {
            return new RawString(WebUtils.JSONSetProperty<U>(entity, expression, value));
        }

    }

}
