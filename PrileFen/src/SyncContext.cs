namespace PrileFen
{
    // What one sync run sent to and got back from the engine, kept with the project.
    public class SyncContext
    {
        public string syncLogPath;
        public string toHydraResultContent;
        public string fromHydraResultContent;
    }
}
