/*
 * Editor for expressions that works out which variable names to offer.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class ExpressionEditor : BaseEditor
{
    public Type? ModelType { get; set; }
    public Type? ModelGenerator { get; }

    private IExpressionModelGenerator _modelGenerator;

    public event GetVariables OnGetVariables;

    [DoNotSerialize]
    [JsonIgnore]
    public List<string>? VariableNames { get; set; }

    public ExpressionEditor(Type modelType = null!, Type modelGenerator = null!)
    {
        ModelType = modelType;
        if (modelGenerator != null!)
        {
            // A generator type that does not implement IExpressionModelGenerator throws.
            if (!typeof(IExpressionModelGenerator).IsAssignableFrom(modelGenerator))
                throw new Exception("Model generator must be a IExpressionModelGenerator");
            ModelGenerator = modelGenerator;
        }
    }

    protected override BaseEditor DoClone()
    {
        // The clone shares the same VariableNames list and event handlers, but it builds its own
        // generator instance when that is first needed.
        return new ExpressionEditor(ModelType, ModelGenerator){VariableNames = VariableNames, OnGetVariables = OnGetVariables};
    }

    /// <summary>
    /// Sources are tried in this order: VariableNames if set, then a model generator created once
    /// and cached, then the variables of ModelType, then OnGetVariables, and finally an empty
    /// array.
    /// </summary>
    public IEnumerable<string> GetVariables(object[] items)
    {
        if (VariableNames != null)
        {
            return VariableNames;
        }

        if (ModelGenerator != null)
        {
            if (_modelGenerator == null)
                _modelGenerator = Activator.CreateInstance(ModelGenerator) as IExpressionModelGenerator;
            return _modelGenerator.GetVariables(items);
        }

        if (ModelType != null)
        {
            return CoreExpression.GetModelVariables(ModelType);
        }

        return OnGetVariables?.Invoke() ?? new string[0];
    }
}
