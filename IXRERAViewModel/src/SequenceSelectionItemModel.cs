using System;
using System.Collections.Generic;


namespace IXRERAViewModel
{
    /// <summary>
    /// Encapsulates a list of sequence names and the selected list index.
    /// </summary>
    public class SequenceSelectionItemModel
    {
        public List<String> SequenceNames
        {
            set;
            get;
        }

        public int SelectedSequenceIndex
        {
            set;
            get;
        }

        public int FinalSequenceIndex
        {
            set;
            get;
        }
    }
}
