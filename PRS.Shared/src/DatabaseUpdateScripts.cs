/*
 * Hands the database update scripts to DataUpdater, one generic RegisterUpdateScript call per
 * script class. RegisterScripts holds no logic of its own: it only names the types, and the
 * scripts shown below each declare their own target version through a Version property and do
 * their work in Update. A new script class has no effect through this method until a line for it
 * is added to the list.
 */
using ObmeLor.Core;
using ObmeLor.Database;
using PRS.Shared.Database_Update_Scripts;


namespace PRS.Shared;

public static class DatabaseUpdateScripts
{
    /// <summary>
    /// Entries are listed in ascending order of the version written in each class name, from 6_31
    /// to 8_64. Two entries both carry 7_48 and are told apart only by a suffix. Any further script
    /// belongs at the point its version falls in that sequence.
    /// </summary>
    public static void RegisterScripts()
    {
        DataUpdater.RegisterUpdateScript<Update_6_31>();
        DataUpdater.RegisterUpdateScript<Update_6_37>();
        DataUpdater.RegisterUpdateScript<Update_6_38>();
        DataUpdater.RegisterUpdateScript<Update_6_39>();
        DataUpdater.RegisterUpdateScript<Update_6_43>();
        DataUpdater.RegisterUpdateScript<Update_7_00>();
        DataUpdater.RegisterUpdateScript<Update_7_06>();
        DataUpdater.RegisterUpdateScript<Update_7_14>();
        DataUpdater.RegisterUpdateScript<Update_7_19>();
        DataUpdater.RegisterUpdateScript<Update_7_21>();
        DataUpdater.RegisterUpdateScript<Update_7_24a>();
        DataUpdater.RegisterUpdateScript<Update_7_30>();
        DataUpdater.RegisterUpdateScript<Update_7_31>();
        DataUpdater.RegisterUpdateScript<Update_7_34>();
        DataUpdater.RegisterUpdateScript<Update_7_37>();
        DataUpdater.RegisterUpdateScript<Update_7_40>();
        DataUpdater.RegisterUpdateScript<Update_7_43>();
        DataUpdater.RegisterUpdateScript<Update_7_48_ProductInstances>();
        DataUpdater.RegisterUpdateScript<Update_7_48_RequisitionActualQuantity>();
        DataUpdater.RegisterUpdateScript<Update_7_54>();
        DataUpdater.RegisterUpdateScript<Update_7_55>();
        DataUpdater.RegisterUpdateScript<Update_7_56>();
        DataUpdater.RegisterUpdateScript<Update_7_62>();
        DataUpdater.RegisterUpdateScript<Update_7_63>();
        DataUpdater.RegisterUpdateScript<Update_7_66>();
        DataUpdater.RegisterUpdateScript<Update_7_77>();
        DataUpdater.RegisterUpdateScript<Update_8_02>();
        DataUpdater.RegisterUpdateScript<Update_8_04>();
        DataUpdater.RegisterUpdateScript<Update_8_22>();
        DataUpdater.RegisterUpdateScript<Update_8_23>();
        DataUpdater.RegisterUpdateScript<Update_8_24>();
        DataUpdater.RegisterUpdateScript<Update_8_25>();
        DataUpdater.RegisterUpdateScript<Update_8_32>();
        DataUpdater.RegisterUpdateScript<Update_8_33>();
        DataUpdater.RegisterUpdateScript<Update_8_34>();
        DataUpdater.RegisterUpdateScript<Update_8_47>();
        DataUpdater.RegisterUpdateScript<Update_8_49>();
        DataUpdater.RegisterUpdateScript<Update_8_55>();
        DataUpdater.RegisterUpdateScript<Update_8_57>();
        DataUpdater.RegisterUpdateScript<Update_8_58>();
        DataUpdater.RegisterUpdateScript<Update_8_59_2>();
        DataUpdater.RegisterUpdateScript<Update_8_63_0>();
        DataUpdater.RegisterUpdateScript<Update_8_64>();
    }
}
