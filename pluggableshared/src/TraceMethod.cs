/*
 * A node in a tree of timed method calls. The constructor links the node under its parent and
 * starts its stopwatch, and Stop freezes ElapsedMilliseconds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace pluggableshared
{
    public class TraceMethod
    {
        public TraceMethod(string methodName, TraceMethod parent)
        {
            if(parent != null)
            {
                _parent = parent;
                // Only the constructor adds to Children; setting Parent later does not move the
                // node between children lists.
                parent.Children.Add(this);
            } 

            this.MethodName = methodName;
            sw.Start();
        }

        public List<string> Args { get; set; } = new List<string>();
        
        public string MethodName {get;set;}

        private TraceMethod _parent;

        public long ElapsedMilliseconds {get => sw.ElapsedMilliseconds;}

        public List<TraceMethod> Children {get;set;} = new List<TraceMethod>(); 

        public TraceMethod Parent {
            get => _parent;
            set => _parent = value;
        }

        private Stopwatch sw = new Stopwatch();

        public void Stop()
        {
            sw.Stop();
        }
    
        public override string ToString()
        {
            // For MethodName Load with Args a and b, this gives Load(a,b).
            return this.MethodName + "(" + string.Join(',', this.Args) + ")";
        }
    }
}
