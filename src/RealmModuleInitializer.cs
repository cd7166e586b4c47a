using Realms;

#pragma warning disable CS0618
/// <summary>
/// Static-only helper with no instance state.
/// </summary>
internal class RealmModuleInitializer
{
    /// <summary>
    /// Preserve keeps the method through linker stripping even when no static reference to it is
    /// visible.
    /// </summary>
    [Preserve]
    public static void Initialize() => Realms.Schema.RealmSchema.AddDefaultTypes(
        typeof(global::QuabeRia.Apps.Common.Models.SyncInfoDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeMapDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.FolderDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.ContainerDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.MailFolderDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.MailContactDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.MailDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.MailAttachmentDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.CachedContactDatabaseModel), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.AddressDataDatabaseModel), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.DetailsFieldDatabaseModel), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.DetailsSectionDatabaseModel), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.ContactEffectiveRightsDatabaseModel), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.ContactDatabaseModel), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.ContactFolderDiffChunkDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Models.NativeSync.DB.DiffFolderContactItemDatabaseObject), 
        typeof(global::QuabeRia.Apps.Common.Services.Reporting.Realm.RealmReport), 
        typeof(global::QuabeRia.Apps.Common.Services.Appointments.AppointmentRepo.InternalCalendarStorage.CalendarData)
    );
}
