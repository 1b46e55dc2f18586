/*
 * Declares a native library file-name constant and an enumeration of product variants.
 */
namespace LanteLin
{
    public static class LanteLinInterfaceDLL
    {
        /// <summary>
        /// Being const, this value can be used inside attribute arguments.
        /// </summary>
        public const string LanteLinDLL = "hydra2.dll";
    }
}
namespace LanteLin
{
    public enum AldaNoWindowsProductSelector
    {
        DualEyes,
        PE2_Avid,
        PE2_Edius,
        PE2_PremierePro,
        PE2_VegasPro,
        PE3,
        PE3_5,
        Presto
    }
}
