/*
 * CAD service client fixed to the Revit program. It maps three server result codes to their own
 * nested exception types and returns false for every other code. The nested exceptions share names
 * with ones in BoxService and ExtendedBinaryUploadClient but are separate types, so a catch must
 * name RevitClient's.
 */
using CalbedexShared.RPC;
using RevitPlugin.CADService;

namespace RevitPlugin.BuildingExplorer
{
    public class RevitClient : CADClient
    {
        public RevitClient(string auth, string serviceurl) 
            : base(auth, CADServiceCommandsCADProgramEnum.Revit, serviceurl)
        { }

		/// <summary>
		/// Each recognised code throws at once with the server's message; the switch has no other
		/// way out than the final return false.
		/// </summary>
		public override bool HandleServerError(string result, string message)
		{
			switch (result)
			{
				case "UnknownAuthentication":
					throw new UnknownAuthenticationException(message);
				case "InvalidInput":
					throw new InvalidInputException(message);
				case "InvalidUserInput":
					throw new InvalidUserInputException(message);
			}
			return false;
		}
    /// <summary>
    /// Carries the "UnknownAuthentication" result code to BaseClient.ServerException with no inner
    /// exception.
    /// </summary>
    public class UnknownAuthenticationException : BaseClient.ServerException
    {
      public UnknownAuthenticationException(string msg)
        : base("UnknownAuthentication", msg, null)
      {
      }
    }

    public class InvalidInputException : BaseClient.ServerException
    {
      public InvalidInputException(string msg)
        : base("InvalidInput", msg, null)
      {
      }
    }

    public class InvalidUserInputException : BaseClient.ServerException
    {
      public InvalidUserInputException(string msg)
        : base("InvalidUserInput", msg, null)
      {
      }
    }
  }
}
