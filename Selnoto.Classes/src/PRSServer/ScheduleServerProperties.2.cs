/*
 * Server properties whose only addition is reporting the Schedule server type.
 */
using System;

using ObmeLor.Core;

namespace PRSServer;

public class ScheduleServerProperties : ServerProperties
{
    public override ServerType Type() => ServerType.Schedule;
}
