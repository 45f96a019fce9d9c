/*
 * Enum whose only member is RequestBody.
 */
namespace Allevik.Framework.RestSharp;

public enum ParameterType
{
    RequestBody
}
