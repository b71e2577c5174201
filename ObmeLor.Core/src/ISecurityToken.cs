/*
 * A security token: a descriptor string with an enabled flag.
 */
namespace ObmeLor.Core;

public interface ISecurityToken
{
    string Descriptor { get; set; }

    bool Enabled { get; set; }
}
