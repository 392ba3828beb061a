/*
 * Lets static callers reach the licensing API through one shared SwApiClient. The endpoint string
 * is decoded once, while BaseFields reads the login, password and secret from ApiSecrets again on
 * every call. PostAsync sends a form dictionary and returns the reply text, and Post blocks on
 * that same call for code that cannot await.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

// Compatibility shim over SwApiClient.
namespace lanneren.Engine
{
    internal static class LegacyMysqlApi
    {
        /// <summary>
        /// Decoded by ApiCrypto once, when the type initializes, and not read again afterwards.
        /// </summary>
        public static string Url = lanneren.Engine.ApiCrypto.ApiCrypto.B64DecodeUtf8(
            "YUhSMGNITTZMeTkzWTI5bkxtMWtMbVJpY3k5aGNHa3VjR2h3");
        public static string Login
        {
            get { return lanneren.Engine.ApiCrypto.ApiSecrets.Login(); }
        }

        public static string Pass
        {
            get { return lanneren.Engine.ApiCrypto.ApiSecrets.Pass(); }
        }

        public static string Hash
        {
            get { return lanneren.Engine.ApiCrypto.ApiSecrets.Hash(); }
        }

        // Build an action dict pre-populated with the standard auth fields.
        public static Dictionary<string, string> BaseFields(string action)
        {
            // Callers add their own action-specific fields to the returned dictionary. Reusing any
            // of the four key names here overwrites the auth value.
            return new Dictionary<string, string>
            {
                ["action"] = action,
                ["api_user"] = Login,
                ["api_password"] = Pass,
                ["secret_code"] = Hash,
            };
        }

        /// <summary>
        /// One instance serves every post made through this class.
        /// </summary>
        private static readonly SwApiClient Client = new();

        public static Task<string> PostAsync(string url, Dictionary<string, string> values)
        {
            return Client.PostRequestAsync(url, values);
        }

        // Synchronous wrapper for legacy callers that cannot await. Avoid in new code.
        public static string Post(string url, Dictionary<string, string> values)
        {
            // Blocks the calling thread until the post finishes. GetResult rethrows the original
            // exception rather than wrapping it in an AggregateException.
            return PostAsync(url, values).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
