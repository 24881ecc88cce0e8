/*
 * Declares persisted schedule history, with the last restart, public IP and SSID seen, per-policy
 * results, and load and update-and-save calls that return success.
 */
using System;
using System.Collections.Generic;

namespace pluggableshared
{
    public interface IPayloadScheduleResults
    {
        DateTime LastProcessedSystemRestart { get; set; }
        string LastPublicIPAddress { get; set; }

        string LastSSID { get; set; }
        bool UpdateAndSaveResults();
        bool LoadLastResults();
        List<PayloadScheduleResult> PolicyResults(string policyName);
    }
}
