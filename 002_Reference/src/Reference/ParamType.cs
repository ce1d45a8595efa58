/*
 * Backup categories; each name becomes a folder under the backup base.
 */
namespace Reference
{
    public enum ParamType
    {
        SETUPS = 0,
        RECIPES = 1,
        Sql = 2,
        Config = 3,
    }
}
