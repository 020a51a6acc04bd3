/*
 * Numeric UI levels run from 2 for None to 5 for Full.
 */
namespace InstallerCustomActions
{
    public enum UiLevel
    {
        None = 2,
        Basic = 3,
        Reduced = 4,
        Full = 5,
    }
}
