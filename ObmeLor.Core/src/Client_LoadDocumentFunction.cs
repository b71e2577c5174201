/*
 * Exposes the "Client_LoadDocument" expression function, which takes exactly one argument and
 * returns the stored bytes of the Document with that ID. It returns null when the argument is
 * null, is not a Guid, or matches no row.
 */
using System;
using System.Linq;

using Expressive;
using Expressive.Expressions;
using Expressive.Functions;

namespace ObmeLor.Core
{
    internal class Client_LoadDocumentFunction : CoreExpressionFunction
    {
        public override object Evaluate(IExpression[] parameters, Context context)
        {
            ValidateParameterCount(parameters, 1, 1);

            var id_obj = parameters[0].Evaluate(Variables);
            
            if (id_obj == null)
                return null;

            Guid id;
            // Only an actual Guid value is accepted; a string holding a Guid's text form returns
            // null rather than being parsed.
            if (id_obj is Guid gd)
                id = gd;
            else
                return null;

            // Only the Data column is requested, and FirstOrDefault with ?. turns "no matching
            // row" into null.
            return new ObmeLor.Clients.Client<Document>().Query(
                Filter<Document>.Where(x => x.ID).IsEqualTo(id),
                Columns.None<Document>().Add(x => x.Data)
            ).Rows.FirstOrDefault()?.Get<Document, byte[]>(x => x.Data);
        }
        
        public override string Group => "Other";

        public override string Name => "Client_LoadDocument";

        public override string Description => @"Retrieves a database document with the specified id";

        public override string[] Parameters => new[] {"Guid id"};
    }
}
