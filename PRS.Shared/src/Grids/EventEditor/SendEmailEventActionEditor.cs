/*
 * Edits the recipients, subject and message of an email event action through the generic object
 * editor. The five fields are copied into SendEmailActionEditItem, whose attributes set their
 * editor order and request an expression editor for each. The fields are copied back to the action
 * only if the editor is confirmed.
 */
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared.Events;
using PRSStores.Events;

namespace PRS.Shared.Grids.EventEditor
{
    public class SendEmailActionEditItem : BaseObject
    {
        [EditorSequence(1)]
        [ExpressionEditor]
        public string To { get; set; } = "";
        
        [EditorSequence(2)]
        [ExpressionEditor]
        public string CC { get; set; } = "";

        [EditorSequence(3)]
        [ExpressionEditor]
        public string BCC { get; set; } = "";

        [EditorSequence(4)]
        [ExpressionEditor]
        public string Subject { get; set; } = "";

        [EditorSequence(5)]
        [ExpressionEditor]
        public string Message { get; set; } = "";
    }
    
    public class SendEmailActionEditor<TEvent> : IEventActionEditor<SendEmailEventAction<TEvent>> , IEventActionEditor where TEvent: IEvent
    {

        public bool Edit(SendEmailEventAction<TEvent> action, IEventDataModelDefinition dataModelDefinition)
        {
            var item = new SendEmailActionEditItem
            {
                To = action.To,
                CC = action.CC,
                BCC = action.BCC,
                Subject = action.Subject,
                Message = action.Message
            };

            // Each expression editor is given the event data model's variable names while it is
            // customised, so the fields can refer to them.
            if (DynamicGridUtils.EditObject(item, customiseGrid: grid =>
            {
                grid.OnCustomiseEditor += (_, _, _, editor) =>
                {
                    if (editor is ExpressionEditor ee)
                    {
                        ee.VariableNames = dataModelDefinition.GetVariables().Select(x => x.Name).ToList();
                    }
                };
            }))
            {
                action.To = item.To;
                action.CC = item.CC;
                action.BCC = item.BCC;
                action.Subject = item.Subject;
                action.Message = item.Message;
                return true;
            }

            return false;
        }
    }
}
