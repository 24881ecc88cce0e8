/*
 * Payload output formats: plain json, or json with the trace included.
 */
namespace pluggableshared
{
    public enum OutputFormats
    {
        json,
        jsonWithTrace,
    }
}
