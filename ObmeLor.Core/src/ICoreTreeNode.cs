/*
 * A tree node with a nullable ID, parent and image, an optional backing row, a column indexer and
 * a string Number.
 */
namespace ObmeLor.Core;

public interface ICoreTreeNode
{
    object? ID { get; set; }
    object? Parent { get; set; }
    object? Image { get; set; }
    CoreRow? Row { get; set; }

    object? this[string column] { get; set; }

    string Number { get; }
}
