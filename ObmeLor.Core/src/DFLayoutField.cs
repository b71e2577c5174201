/*
 * Gives layout fields a persisted Name and, through the generic subclass, a properties object
 * whose type is fixed by the type argument. The generic class creates that object once in its
 * constructor and exposes it both typed and as the common base. Callers can therefore read any
 * setting by name without knowing the concrete properties type.
 */
using System;

namespace ObmeLor.Core
{
    public abstract class DFLayoutField : DFLayoutControl, IDFLayoutField
    {
        private string _name;
        [CodeEditor(Editable = Editable.Disabled)]
        [EditorSequence(-999)]
        public string Name
        {
            get => _name;
            set
            {
                if (!string.Equals(_name, value, StringComparison.Ordinal))
                {
                    var before = Name;
                    _name = value;
                    var after = Name;
                    OnPropertyChanged(nameof(Name), before, after);
                }
            }
        }
        protected override string GetDescription() => Name;

        public DFLayoutField()
        {
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // Name is read after the base control's properties; a stored layout without Name gets
            // an empty string.
            Name = GetProperty(nameof(Name), "");
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty(nameof(Name), Name);
        }

        public abstract TValue GetPropertyValue<TValue>(string name);

        public abstract DFLayoutFieldProperties GetProperties();

    }

    public class DFLayoutField<T> : DFLayoutField where T : DFLayoutFieldProperties, new()
    {

        public T Properties { get; }

        public DFLayoutField()
        {
            Properties = new T();
        }

        public override DFLayoutFieldProperties GetProperties()
        {
            return Properties;
        }

        public override TValue GetPropertyValue<TValue>(string name)
        {
            try
            {
                return (TValue) CoreUtils.GetPropertyValue(Properties, name);
            }
            catch (Exception)
            {
                // Any exception, including a failed cast when TValue does not match the property's
                // type, yields default(TValue), for example 0 for int.
                return default;
            }
        }
    }
}
