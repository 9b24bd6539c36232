/*
 * Declares delegates for message, status and percentage progress callbacks, plus enums naming the
 * migration database kinds and the two thread tasks, loading data and migrating.
 */
namespace DataMigrationWizard
{
    internal delegate void AddMessageDelegate(string s);
    internal delegate void ProgressStatusDelegate(string s);
    internal delegate void ProgressBarDelegate(int percents);

    internal enum MigrationType
    {
        VistaDB,
        SQL,
        Access,
        SqlServerCe,
        Unknown
    }

    internal enum ThreadTask
    {
        LoadData,
        Migrate
    }
}
