namespace PrileFen
{
    // Kinds of project import, as stored in IPDNProject.ImportType.
    public enum ImportType
    {
        Avid = 3,
    }
}
