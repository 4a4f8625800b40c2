/*
 * Command kinds; None is first, so it is the value of a default-initialised ConfigCommandType.
 */
namespace ncarpa
{
    /// <summary>
    /// 命令类型
    /// </summary>
    public enum ConfigCommandType
    {
        None,
        PrintHelp,
        CreateHost,
        CreateVirtual,
        UpdateHostOrVirtual,
        SetDirWritable,
        ShowDllVersion,
        ModifyWebConfig,
        RemoveDir
    }
}
