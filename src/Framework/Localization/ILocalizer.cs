/*
 * Turns a key into a string through its single method, Reslove.
 */
namespace Allevik.Framework.Localization;

public interface ILocalizer
{
    string Reslove(string key);
}
