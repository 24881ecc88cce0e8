/*
 * Defines the shapes that the message form deserializes from the incoming action JSON and
 * serializes back as the result. The form reads and updates a single BasicActionInfo object and
 * posts the whole object back.
 */
namespace CtEumAgent
{
    using System;
    using System.Collections.Generic;

    public class DataField
    {
        /// <summary>
        /// Matched against the id of an element in the message HTML; fields with no matching
        /// element are skipped.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }

        /// <summary>
        /// A required field starts invalid until it has a value, which keeps Submit disabled.
        /// </summary>
        public bool required { get; set; }
    }

    public class ResultField
    {
        public string id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }

    public class SnoozeOption
    {
        public int intervalInSecond { get; set; }
        public string displayText { get; set; }
    }

    public class ButtonCaption
    {
        public string id { get; set; }
        public string caption { get; set; }
    }

    public class BasicActionInfo
    {
        public string actionUid { get; set; }
        /// <summary>
        /// Set by the form to ActionState.SNOOZED or ActionState.COMPLETED before the object is
        /// serialized back.
        /// </summary>
        public Int32 eum_internal_state { get; set; }
        public bool emulate { get; set; }
        public string template { get; set; }
        public DateTime issuedUTC { get; set; }
        public string message { get; set; }
        public string msgName { get; set; }
        public List<DataField> dataFields { get; set; }
        public List<ResultField> resultFields { get; set; }
        /// <summary>
        /// "FullScreen" maximizes the window; any other value docks the fixed-size dialog at the
        /// bottom-right of the screen.
        /// </summary>
        public string displayMode { get; set; }
        public DateTime schedule { get; set; }
        public List<SnoozeOption> snoozeOptions { get; set; }
        /// <summary>
        /// The snooze button appears only while snoozedCount is below this value, e.g. max 3 with
        /// count 2 shows it.
        /// </summary>
        public int snoozeMax { get; set; }
        public int snoozedCount { get; set; }
        /// <summary>
        /// Copied from the chosen option's intervalInSecond when the user snoozes.
        /// </summary>
        public int snoozedSecond { get; set; }
        public List<ButtonCaption> buttonCaptions { get; set; }
    }
}
