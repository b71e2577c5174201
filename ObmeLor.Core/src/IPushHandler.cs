/*
 * A handler that receives each pushed object, untyped, through Receive.
 */
namespace ObmeLor.Core
{
    public interface IPushHandler
    {
        void Receive(object o);
    }
}
