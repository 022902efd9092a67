/*
 * Enables the logout command only while stored credentials for this assembly can be found.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Reflection;


namespace RevitPlugin {
    public class LogoutAvailability : IExternalCommandAvailability {

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) {
            bool result;
            try {
                CredentialManager.Credential cred = 
                    CredentialManager.GetCredentials(Assembly.GetExecutingAssembly().Location, CredentialManager.CredentialType.CalbedexAPI);
                if (cred != null) {
                    result = true;
                }
                else {
                    result = false;
                }
            }
            catch {
                // If the credential lookup throws, the command stays available rather than being
                // disabled.
                result = true;
            }
            return result;
        }
    }
}
