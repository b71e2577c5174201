/*
 * Defines the event contract and the shared routine that runs an action against an event's data
 * model. When the action references list variables, RunAction expands them into every combination
 * of their elements and runs the action once per combination in a child model. Otherwise it runs
 * the action once on the model itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Selnoto.Classes;

using Expressive;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Logging;
using ObmeLor.Scripting;

namespace PRS.Shared.Events;

public interface IEvent : IPolymorphicallySerialisable
{
    IEventDataModelDefinition DataModelDefinition();

    public static void RunAction(IEvent ev, IEventDataModel model, IEventAction action)
    {
        var def = ev.DataModelDefinition();
        // Starts with one empty combination so that each element of the first list variable
        // extends it. For example, lists of 2 and 3 elements give 2 and then 6 combinations, so
        // the action runs six times.
        var values = new List<(string Name, object? Value)[]> { Array.Empty<(string Name, object? Value)>() };
        foreach (var item in action.ReferencedVariables)
        {
            var variable = def.GetVariable(item);
            if (variable is ListEventVariable)
            {
                if (model.TryGetVariable(variable.Name, out var variableValue) && variableValue is System.Collections.IEnumerable variableValues)
                {
                    var oldValues = values;
                    values = new List<(string Name, object? Value)[]>();
                    foreach (var variableValue2 in variableValues)
                        foreach (var v in oldValues)
                            values.Add(v.Concatenate((variable.Name, variableValue2)));

                    continue;
                }
                // A list variable that the model can't supply as an enumerable empties the
                // combinations and ends the loop, which sends execution to the plain model below.
                values.Clear();
                break;
            }
        }

        // Execution falls through to the plain model when there are zero combinations (from a
        // missing or empty list) or only the initial empty one (when no list variables are
        // referenced).
        if (values.Count > 0 && (values.Count > 1 || values[0].Length != 0))
        {
            // One child model is reused, and its Values are cleared before each combination so
            // that element values from the previous run don't carry over.
            var childModel = new ChildEventDataModel(model);
            foreach (var set in values)
            {
                childModel.Values.Clear();
                foreach (var kv in set)
                    childModel.Values[kv.Name] = kv.Value;

                action.Execute(childModel);
            }
            return;
        }
        action.Execute(model);
    }
}
