/*
 * Holds one media path as a settable string property.
 */
namespace IXRERA.DesignTime
{
    public class Media
    {
        public string path { get; set; }
    }
}
