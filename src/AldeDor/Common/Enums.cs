/*
 * Admin log severity levels numbered 1 to 4, with InvalidOperation set apart at 100.
 */
namespace Common
{
    public enum AdminLogLevel
    {
        Info = 1,
        Warn = 2,
        Err = 3,
        Debug = 4,
        InvalidOperation = 100
    }
}
