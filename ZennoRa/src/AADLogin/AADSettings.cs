/*
 * Holds the Azure AD sign-in settings as constants: client application IDs and API scopes for dev,
 * demo and production, the redirect URI, the authority template and the tenant. The ApplicationId
 * and Scopes properties are the read points, and both return the production values.
 */
namespace ZennoRa.AADLogin
{
    public static class AADSettings
    {
        public const string ApplicationId_Dev = "YOUR_DEV_APPLICATION_ID";
        public const string ApplicationId_Demo = "YOUR_APPLICATION_ID";
        public const string ApplicationId_Prod = "YOUR_APPLICATION_ID";

        public const string Scopes_Dev = "api://YOUR_DEV_API_ID/loginsso";
        public const string Scopes_Demo = "api://YOUR_API_ID/loginsso";
        public const string Scopes_Prod = "api://YOUR_API_ID/loginsso";

        public const string RedirectURI = "msauth://com.example.expenses";

        /// <summary>
        /// The {0} slot takes a tenant segment such as Tenant to form the v2.0 authority.
        /// </summary>
        public const string AadInstance = "https://login.microsoftonline.com/{0}/v2.0";
        public const string Tenant = "common";

        public static string ApplicationId
        {
            get
            {
                // DemoMode is read and discarded, so the production ID is returned whatever
                // DemoMode holds.
                _ = DataStructure.DemoMode;
                return ApplicationId_Prod;
            }
        }

        public static string Scopes
        {
            get
            {
                _ = DataStructure.DemoMode;
                return Scopes_Prod;
            }
        }
    }
}
