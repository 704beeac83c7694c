/*
 * Enumerations for which thread or daemon created a device, and for the kinds of directory
 * container.
 */
namespace EvveLor
{
    public enum DeviceCreatedBy
    {
        AdThread = 0,
        workgroupthread = 1,
        fcmdaemon = 2
    }

    public enum ContainerType
    {
        Unknown = 0,
        Workgroup = 1,
        Ou = 2,
        Container = 3,
        Group = 4,
        Custom = 100,
        Orphanage = 101,
    }
}
