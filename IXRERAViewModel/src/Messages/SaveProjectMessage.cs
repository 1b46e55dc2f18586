using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class SaveProjectMessage : GenericMessage<ProjectItemModel>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="project">ProjectItemModel to be saved</param>
        public SaveProjectMessage(ProjectItemModel project)
            : base(project)
        { 
        }
    }
}
