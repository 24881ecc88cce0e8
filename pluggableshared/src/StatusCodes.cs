/*
 * Bit flags that combine, so DataItemLogic | Timeout gives 3, while zero means NoError.
 */
using System;

namespace pluggableshared
{
    [Flags]
    public enum StatusCodes {
        NoError = 0,
        DataItemLogic = 1,
        Timeout = 2,
        CpuThreshold = 4,
        MemoryThreshold = 8,
        MaxDataSize = 16
    }
}
