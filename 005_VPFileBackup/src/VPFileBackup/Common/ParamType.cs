/*
 * Kinds of backup data; the ToString names of SETUPS and RECIPES also serve as their folder names.
 */
namespace VPFileBackup.Common
{
    public enum ParamType
    {
        SETUPS = 0,
        RECIPES = 1,
        Sql = 2,
        Config = 3,
    }
}
