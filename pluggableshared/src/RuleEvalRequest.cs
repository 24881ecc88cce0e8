/*
 * Settings for one rule evaluation run: the input, output and trace file paths default to empty
 * strings, the flags to false and triggerId to null.
 */
using Ixbeza.Common;
using System;

namespace pluggableshared
{
    public class RuleEvalRequest
    {
        public String inputFile { get; set; } = String.Empty;
        public String outputFile { get; set; } = String.Empty;
        public String traceFile { get; set; } = String.Empty;
        public Boolean forceTrace { get; set; }
        public Boolean verboseTrace { get; set; }
        public Boolean formatOutput { get; set; }
        public String triggerId { get; set; }

    }
}
