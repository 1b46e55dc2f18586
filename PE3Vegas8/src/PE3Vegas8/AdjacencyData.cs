using System.Collections.Generic;
using System.Linq;
using NLog;

namespace PE3Vegas8
{
    /// <summary>
    /// Lists start empty and both flags false, so a new node has no links and isn't minimal.
    /// </summary>
    public class AdjacencyData
    {
        public List<int> incoming; // Reachable Sets which may reach this node
        public List<int> outgoing; // Reachable Sets which may be reached from this node
        public bool isMinimal;
        public bool markedForDeletion;

        public AdjacencyData()
        {
            incoming = new List<int>();
            outgoing = new List<int>();
            isMinimal = false;
            markedForDeletion = false;
        }
    }
}
