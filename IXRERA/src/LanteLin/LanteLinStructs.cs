/*
 * Defines the native library name constant and an enum of product selectors with fixed integer
 * values.
 */
namespace LanteLin
{
    //************* CONSTANTS *************
    public static class LanteLinInterfaceDLL
    {
        public const string LanteLinDLL = "hydra2.dll";
    }

    public enum AldaNoWindowsProductSelector: int
    {
        DualEyes = 0,
        PE2_Avid = 1,
        PE2_Edius = 2,
        PE2_PremierePro = 3,
        PE2_VegasPro = 4,
        PE3 = 5,
        Presto = 6
    }
}
