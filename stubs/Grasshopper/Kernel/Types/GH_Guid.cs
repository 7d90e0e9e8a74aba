// Stand-in for the CAD host's visual scripting id value type (Grasshopper).
using System;

namespace Grasshopper.Kernel.Types
{
    public class GH_Guid
    {
        public GH_Guid(Guid id) { Value = id; }

        public Guid Value { get; set; }
    }
}
