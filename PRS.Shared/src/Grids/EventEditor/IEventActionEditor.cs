/*
 * Maps event action types to the editors that edit them and opens the right one.
 * IEventActionEditor<TAction> is the typed contract. Its default untyped Edit casts the action to
 * TAction, so an action of another type throws InvalidCastException. EventActionEditors finds
 * editors by scanning every known type once and matching them to actions by generic type
 * definition.
 */
using ObmeLor.Core;

namespace PRS.Shared.Grids.EventEditor
{
    public interface IEventActionEditor<TAction> : IEventActionEditor where TAction : Events.IEventAction
    {
        bool Edit(TAction action, Events.IEventDataModelDefinition dataModelDefinition);
        bool IEventActionEditor.Edit(Events.IEventAction action, Events.IEventDataModelDefinition dataModelDefinition) => Edit((TAction)action, dataModelDefinition);
    }

    public static class EventActionEditors
    {

        /// <summary>
        /// Cache from action type to editor type, both keyed as generic definitions when generic.
        /// It is built on first use.
        /// </summary>
        private static Dictionary<Type, Type> _actionEditors = null;

        private static Dictionary<Type, Type> GetActionEditors()
        {
            if (_actionEditors == null)
            {
                _actionEditors = new Dictionary<Type, Type>();
                foreach (var formType in CoreUtils.TypeList(x => true))
                {
                    var interfaceType = CoreUtils.GetInterfaceDefinition(formType, typeof(IEventActionEditor<>));
                    if (interfaceType != null)
                    {
                        var formDefinition = interfaceType.GenericTypeArguments[0];
                        // Keys on the open generic type, so one editor covers every type argument.
                        // If two editors target the same action, the one scanned later replaces
                        // the earlier.
                        formDefinition = formDefinition.IsGenericType ? formDefinition.GetGenericTypeDefinition() : formDefinition;
                        _actionEditors[formDefinition] = formType;
                    }
                }
            }
            return _actionEditors;
        }

        /// <summary>
        /// For example, SendEmailEventAction&lt;X&gt; becomes SendEmailEventAction&lt;&gt;, which
        /// finds SendEmailActionEditor&lt;&gt;. That is closed with X to give
        /// SendEmailActionEditor&lt;X&gt;, which needs the editor's type parameters to match the
        /// action's in number and order. Returns null when no editor is registered.
        /// </summary>
        public static Type? GetActionEditorType(Type actionType)
        {
            var actionDefinition = actionType.IsGenericType ? actionType.GetGenericTypeDefinition() : actionType;
            var actionGenericTypeDefinition = GetActionEditors().GetValueOrDefault(actionDefinition);
            if (actionGenericTypeDefinition != null)
                return actionGenericTypeDefinition.IsGenericType
                    ? actionGenericTypeDefinition.MakeGenericType(actionType.GenericTypeArguments)
                    : actionGenericTypeDefinition;
            else
                return null;
        }

        /// <summary>
        /// An action with no editor counts as successfully edited. Otherwise a new editor is
        /// created through its parameterless constructor and its result is returned.
        /// </summary>
        public static bool EditAction<TEvent, TDataModel>(Events.IEventAction<TEvent> action, Events.IEventDataModelDefinition dataModelDefinition)
            where TEvent : Events.IEvent<TDataModel> where TDataModel : Events.IEventDataModel
        {
            var actionType = GetActionEditorType(action.GetType());
            if (actionType == null)
                return true;
            return (Activator.CreateInstance(actionType) as IEventActionEditor).Edit(action, dataModelDefinition);
        }

    }
}
