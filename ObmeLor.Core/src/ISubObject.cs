/*
 * An object linked to a parent BaseObject at a path, both readable and settable.
 */
namespace ObmeLor.Core;

public interface ISubObject
{
    BaseObject GetLinkedParent();
    void SetLinkedParent(BaseObject obj);
    string GetLinkedPath();
    void SetLinkedPath(string path);
}
