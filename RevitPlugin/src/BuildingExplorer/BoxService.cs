/*
 * Box client for Revit that fixes the CAD program to Revit and turns the server's
 * "InvalidUserInput" result into a typed exception. It returns false for any other result.
 */
using RevitPlugin.Box;
using CalbedexShared.RPC;

namespace RevitPlugin.BuildingExplorer
{
    public class BoxService : BoxCADServiceClient
    {
        public BoxService(string auth, int projectID, string serviceUrl) 
            : base(auth, projectID, BoxCADServiceCADProgramEnum.Revit, serviceUrl)
        { }

        public override bool HandleServerError(string result, string message)
        {
			if (result == "InvalidUserInput")
			{
				throw new InvalidUserInputException(message);
			}
            return false;
        }

        /// <summary>
        /// Nested type, so it differs from RevitClient.InvalidUserInputException; catch clauses
        /// must name this one for Box calls.
        /// </summary>
        public class InvalidUserInputException : BaseClient.ServerException
        {
            public InvalidUserInputException(string msg) 
                : base("InvalidUserInput", msg, null)
            { }
        }
    }
}
