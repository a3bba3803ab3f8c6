/*
 * Migration scope; WindowsApplication.PreMigration passes Application.
 */
namespace Stratus.WindowsClient
{
    public enum MigrateType
    {
        Application,
        System
    }
}
