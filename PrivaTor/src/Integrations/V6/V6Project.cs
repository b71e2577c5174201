/*
 * A V6 quote as one editable row, with a default SQL query for loading such rows and a text
 * reference format. The query keeps only the latest revision of each quote and only quotes without
 * a number suffix. Its "1=1" clause is the slot that V6QueryHelper's Check methods replace with a
 * filter.
 */
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Integration.V6;
using System;

namespace PrivaTor.Integrations.V6;

public class V6Project : V6Object
{

    [NullEditor]
    public int ID { get; set; }

    [NullEditor]
    public int Revision { get; set; }

    [IntegerEditor(Width = 80)]
    [Caption("Quote")]
    [EditorSequence(1)]
    public int Number { get; set; }
    [TextBoxEditor(Width = 100)]
    [EditorSequence(3)]
    public string ClientID { get; set; }
    [TextBoxEditor(Visible = Visible.Never)]
    [EditorSequence(4)]
    public string ClientName { get; set; }
    [TextBoxEditor]
    [EditorSequence(5)]
    public string Title { get; set; }
    [MemoEditor(Visible = Visible.Never)]
    [EditorSequence(6)]
    public string Street { get; set; }
    [TextBoxEditor]
    [EditorSequence(7)]
    public string City { get; set; }
    [TextBoxEditor]
    [EditorSequence(8)]
    public string State { get; set; }
    [TextBoxEditor]
    [EditorSequence(9)]
    public string PostCode { get; set; }
    [CurrencyEditor]
    [EditorSequence(10)]
    public double SellPrice { get; set; }

    /// <summary>
    /// Each of the eleven properties must appear as an alias in the query. Every missing alias adds
    /// one message, so a query lacking both Street and City yields two errors.
    /// </summary>
    public override void ValidateQuery(string sql, List<string> errors)
    {
        ValidateField(sql, "ID", errors);
        ValidateField(sql, "Revision", errors);
        ValidateField(sql, "Number", errors);
        ValidateField(sql, "ClientID", errors);
        ValidateField(sql, "ClientName", errors);
        ValidateField(sql, "Title", errors);
        ValidateField(sql, "Street", errors);
        ValidateField(sql, "City", errors);
        ValidateField(sql, "State", errors);
        ValidateField(sql, "PostCode", errors);
        ValidateField(sql, "SellPrice", errors); 
    }

    public string GetReference()
    {
        // The reference is built from the quote Number, not the database ID. Number 1042 gives
        // "V6:1042", which ParseReference turns back into 1042.
        return $"V6:{Number}";
    }

    public static bool ParseReference(string reference, out int quotenumber)
    {
        // Reference must be at least V6:1
        quotenumber = 0;
        if (reference?.StartsWith("V6:") != true)
            return false;

        var terms = reference.Split(':');
        if (terms.Length < 2)
            return false;

        // Only the text between the first and second colon is parsed. "V6:1042:2" gives 1042,
        // while "V6:" and "V6:abc" fail and leave quotenumber at 0.
        if (!int.TryParse(terms[1], out quotenumber))
            return false;

        return true;
    }

    /// <summary>
    /// In T-SQL, a null addr_2 makes the CRLF concatenation null, so the coalesce adds no line
    /// break to Street.
    /// </summary>
    public static string SQL = @"
select distinct
    q.quote_id as ID, 
    q.quote_vers as Revision, 
    q.quote_num as Number, 
    c.cust_code as ClientID, 
    c.cust_name as ClientName, 
    coalesce(a.addr_1,'') + coalesce(char(13)+char(10)+a.addr_2,'') as Street, 
    a.addr_3 as City, 
    a.addr_4 as State, 
    a.addr_5 as PostCode, 
    q.quote_title as Title, 
    q.nett_sell_price + q.nett_sell_prc_lab as SellPrice 
from quote q 
    left outer join customer c on q.cust_id = c.cust_id 
    left outer join addr a on q.del_addr_id = a.addr_id 
where 
    1=1
and
    q.quote_vers = (select max(quote_vers) from quote where quote_id = q.quote_id) 
and 
    coalesce(q.quote_num_suff,'') = ''
order by 
    q.quote_num";
}
