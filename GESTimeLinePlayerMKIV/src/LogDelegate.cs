/*
 * Signature for a callback that receives one string of log text.
 */
namespace GESTimeLinePlayerMKIV
{
    public delegate void LogDelegate(string text);
}
