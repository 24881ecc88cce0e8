/*
 * ExecuteMethod in PluginBase passes PluginException, EvaluationCancelledException and
 * EventRaisedException through unchanged and rewraps every other failure as a PluginException that
 * records the plugin, the method and the arguments. EventRaisedException carries an id and an
 * argument instead of a custom message.
 */
using System;
using System.Collections.Generic;

namespace Ixbeza.PluginCore
{
    public class PluginException : Exception
    {
        public PluginException(string message) : base(message) { }
        public string PluginName { get; set; }
        public string MethodName { get; set; }
        public List<object> Parameters { get; set; }

    }
    public class EvaluationCancelledException : Exception
    {
        public EvaluationCancelledException(string message) : base(message) { }
    }
    public class EventRaisedException : Exception
    {
        public string Id { get; set; }
        public string Arg { get; set; }
        public EventRaisedException(string id, string arg)
        {
            Id = id;
            Arg = arg;
        }
    }
    public class UnsupportedTargetOperatingSystemException : Exception
    {
        public UnsupportedTargetOperatingSystemException(string message) : base(message) { }
    }
}
