/*
 * Lists the three operating system platforms that the code distinguishes.
 */
namespace pluggableshared {

    public enum PlatformTypes {
        Windows,
        Mac,
        Linux
    }
}
