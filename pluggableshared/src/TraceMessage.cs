/*
 * Two data classes for reporting. Error captures an exception's type, message, stack trace and a
 * status code, and TraceMessage pairs a timestamp with a message that prints on one line.
 */
using System;
using Ixbeza.PluginCore;

namespace pluggableshared
{
    public class Error
    {
        /// <summary>
        /// Code to be returned from a device service when an error occurs.
        /// </summary>
        public StatusCodes ErrorCode { get; set; } = StatusCodes.DataItemLogic;

        public Error()
        {
        }

        /// <summary>
        /// A ThresholdViolationException takes its threshold's StatusCode and records no stack
        /// trace. Plugin exceptions get their Parameters appended to the message, and all other
        /// exceptions use DataItemLogic. Any exception while reading ex leaves only that inner
        /// message.
        /// </summary>
        public Error(Exception ex)
        {
            try{
                this.Type = ex.GetType().ToString();
                this.Message = ex.Message;
                if(ex is ThresholdViolationException thresholdEx)
                {
                    this.ErrorCode = thresholdEx.Threshold.StatusCode;
                }
                else if(ex is Ixbeza.PluginCore.PluginException pluginEx)
                {
                    this.Message = ex.Message + " (" + string.Join(", ", pluginEx.Parameters) + ")";
                    
                    // Make plugin exceptions data item related errors.
                    this.ErrorCode = StatusCodes.DataItemLogic;
                    this.StackTrace = ex.StackTrace;
                }
                else
                {
                    this.ErrorCode = StatusCodes.DataItemLogic;
                    this.StackTrace = ex.StackTrace;
                }
            }
            catch(Exception inner)
            {
                this.Message = inner.Message;
            }
        }

        public string Type { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        /// <summary>
        /// Follows Json.NET's ShouldSerialize convention, so StackTrace is left out of the JSON
        /// when it is empty.
        /// </summary>
        public bool ShouldSerializeStackTrace(){
            return !String.IsNullOrEmpty(this.StackTrace);
        }
    }

    public class TraceMessage
    {
        public override string ToString()
        {
            // CR, LF and tab become spaces so each message stays on a single line.
            var msg = this.Message.Replace("\r", " ");
            msg = msg.Replace("\n", " ");
            msg = msg.Replace("\t", " ");
            return this.Timestamp.ToString() + ": " + msg;
        }
        public DateTime Timestamp {get;set;}
        public string Message {get;set;}
    }
}
