/*
 * Internal schedule store whose save and delete hooks only call the base hooks.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Database;


    class ScheduleStore : BaseStore<Schedule>
    {
        protected override void BeforeSave(Schedule entity)
        {
            base.BeforeSave(entity);
        }
        protected override void BeforeDelete(Schedule entity)
        {
            base.BeforeDelete(entity);
        }
    }
}
