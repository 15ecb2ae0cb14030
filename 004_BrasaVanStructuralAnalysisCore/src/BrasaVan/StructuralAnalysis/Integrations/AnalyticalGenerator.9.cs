using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        // State the material-assignment helpers share by reference.
        private struct AssignState
        {
            public MaterialAssigner assign;
        }

        // The physical model the structural-material test reads.
        private struct PhysicalState
        {
            public PhysicalModel physical;
        }

        // Frame connectivity the end-release helpers read: the analytical model, plate nodes,
        // rotation-restrained supports and the member ends at each node (member, is end A).
        private struct FrameState
        {
            public SkyCivModel model;
            public HashSet<int> plateNodes;
            public HashSet<int> rotationSupport;
            public Dictionary<int, List<(SkyCivMember, bool)>> at;
        }
    }
}
