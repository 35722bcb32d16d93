/*
 * Holds the name of the request header that carries an API key.
 */
namespace API.Impl.Constants
{
    public static class RequestHeaderValidationConstants
    {
        public const string API_KEY_HEADER_KEY_NAME = "x-sps-api-key";
    }
}
