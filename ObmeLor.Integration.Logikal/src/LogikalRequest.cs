/*
 * Marks request types. It adds nothing to LogikalObject.
 */
namespace ObmeLor.Integration.Logikal;

public abstract class LogikalRequest: LogikalObject
{
}
