/*
 * Declares the platform, database-right and user-type enumerations. PLATFORMS and DBRights take
 * implicit values from zero, in the order listed.
 */
namespace WCF
{
    public enum PLATFORMS
    {
        UNKNOWN,
        ANDROID,
        IOS,
        WEB
    }

}
namespace WCF.Service
{
    public enum DBRights
    {
        ENTER,
        ADD,
        EDIT,
        DELETE,
        PRINT,
        POST,
        CANCELPOST,
        PRICES,
        REOPEN,
        SANDP,
    }
    public enum GARNEVO_USER_TYPE
    {
        ADMIN = 1,
        TEACHER = 2,
        /// <summary>
        /// Value 3 equals ADMIN | TEACHER (1 | 2).
        /// </summary>
        ADMIN_TEACHER = 3,
    }
}
