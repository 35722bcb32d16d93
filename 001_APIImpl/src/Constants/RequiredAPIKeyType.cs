/*
 * Kinds of API key a request can require, with fixed numeric values.
 */
namespace API.Impl.Constants
{
    public enum RequiredAPIKeyType
    {
        DMS = 0,
        TransService =1,
        MasterData = 2
    }
}
