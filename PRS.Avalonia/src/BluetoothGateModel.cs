/*
 * Holds job tracker records, built from the host and a filter without the optional file name
 * argument.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class BluetoothGateModel : CoreRepository<BluetoothGateModel, BluetoothGateShell, JobTracker>
    {
        public BluetoothGateModel(IModelHost host, Func<Filter<JobTracker>> filter) : base(host, filter)
        {
        }
    }
}
