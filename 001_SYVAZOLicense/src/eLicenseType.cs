/*
 * License kinds; SingleUser licenses are saved per user, all others machine-wide.
 */
namespace SYVAZO.License {
    public enum eLicenseType {
        SingleUser,
        MultiUser
    }
}
