using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Manufacturing History")]
    [UserTracking(typeof(ManufacturingPacket))]
    public class ManufacturingHistory : Entity, IRemotable, IPersistent, IOneToMany<ManufacturingPacket>, ILicense<ManufacturingLicense>
    {
        [SecondaryIndex]
        public DateTime Date { get => GetValue<DateTime>(nameof(Date)); set => SetValue(nameof(Date), value); }
        public EmployeeLink Employee { get => GetValue<EmployeeLink>(nameof(Employee)); set => SetValue(nameof(Employee), value); }

        [NullEditor]
        public ManufacturingPacketLink Packet { get => GetValue<ManufacturingPacketLink>(nameof(Packet)); set => SetValue(nameof(Packet), value); }
        [NullEditor]
        public ManufacturingLostTimeLink LostTime { get => GetValue<ManufacturingLostTimeLink>(nameof(LostTime)); set => SetValue(nameof(LostTime), value); }
        
        public string Description { get => GetValue<string>(nameof(Description)); set => SetValue(nameof(Description), value); }

        public ManufacturingSectionLink Section { get => GetValue<ManufacturingSectionLink>(nameof(Section)); set => SetValue(nameof(Section), value); }
        
        [IntegerEditor(Editable = Editable.Hidden)]
        public int Station { get => GetValue<int>(nameof(Station)); set => SetValue(nameof(Station), value); }

        [TimeOfDayEditor]
        public TimeSpan QADuration { get => GetValue<TimeSpan>(nameof(QADuration)); set => SetValue(nameof(QADuration), value); }

        [NullEditor]
        public int QACompleted { get => GetValue<int>(nameof(QACompleted)); set => SetValue(nameof(QACompleted), value); }

        [TimeOfDayEditor]
        public TimeSpan WorkDuration { get => GetValue<TimeSpan>(nameof(WorkDuration)); set => SetValue(nameof(WorkDuration), value); }

        public int WorkCompleted { get => GetValue<int>(nameof(WorkCompleted)); set => SetValue(nameof(WorkCompleted), value); }

        [NullEditor]
        public TimeSpan Window { get => GetValue<TimeSpan>(nameof(Window)); set => SetValue(nameof(Window), value); }

        public ActivityLink Activity { get => GetValue<ActivityLink>(nameof(Activity)); set => SetValue(nameof(Activity), value); }
        
        public ManufacturingHistorySummaryLink Summary { get => GetValue<ManufacturingHistorySummaryLink>(nameof(Summary)); set => SetValue(nameof(Summary), value); }
        public string Breakdown { get => GetValue<string>(nameof(Breakdown)); set => SetValue(nameof(Breakdown), value); }

#if !NETFRAMEWORK
        public ManufacturingHistory(): base()
        {
            Description = "";
        }
#endif
    }   
}
