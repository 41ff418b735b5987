/*
 * Eight lifecycle states, numbered by declaration order: PROVISIONING is 0, STOPPED is 7.
 */
namespace LORVIBEXEditor.AwsTypes
{
    public enum TaskLifeCycle
    {
        PROVISIONING,
        PENDING,
        ACTIVATING,
        RUNNING,
        DEACTIVATING,
        STOPPING,
        DEPROVISIONING,
        STOPPED,
    }
}
