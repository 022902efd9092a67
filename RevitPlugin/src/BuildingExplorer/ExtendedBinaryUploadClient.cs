/*
 * Binary upload client that turns the server's "InvalidInput" result into a typed
 * InvalidInputException and returns false for any other result.
 */
using CalbedexShared.RPC;

namespace RevitPlugin.BuildingExplorer
{
    public class ExtendedBinaryUploadClient : BinaryUploadClient
    {
        public ExtendedBinaryUploadClient(string serviceUrl) : base(serviceUrl)
        {
        }

        public override bool HandleServerError(string result, string message)
        {
            if (result == "InvalidInput")
            {
                throw new InvalidInputException(message);
            }
            return false;
        }

        /// <summary>
        /// Distinct from RevitClient.InvalidInputException, so catch clauses must name the type of
        /// the client that made the call.
        /// </summary>
        public class InvalidInputException : BaseClient.ServerException
        {
            public InvalidInputException(string msg)
                : base("InvalidInput", msg, null)
            {
            }
        }
    }
}
