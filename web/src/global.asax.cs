/*
 * Keeps a site-wide visitor count and sets up each new session. A browser without an amSessionId
 * cookie gets a random id and adds three to the count, and every session starts signed out with
 * empty user fields. Unhandled errors in requests that have a session go to Application_Error,
 * which stores a one-line summary and the full text in the session and transfers to
 * servererror.aspx. Application state is written only between Lock and UnLock.
 */
namespace ASP {
    [System.Runtime.CompilerServices.CompilerGlobalScope]
    public class global_asax : System.Web.HttpApplication {
        private static bool __initialized;
        private void Application_Start(object sender, System.EventArgs E) {
            Application.Lock();
            // The count starts from a fixed value each time the application starts, and nothing
            // here saves it.
            Application["Visitors"] = 10342;
            Application.UnLock();
        }
        private void Application_End(object sender, System.EventArgs E) {
        }
        private void Session_Start(object sender, System.EventArgs E) {
            System.Web.HttpCookie amSessionId = Request.Cookies["amSessionId"];
            if (amSessionId == null) {
                amSessionId = new System.Web.HttpCookie("amSessionId");
                Application.Lock();
                // The count is stored as an object, so it is converted back to an integer before
                // three is added.
                Application["Visitors"] = System.Convert.ToInt32(Application["Visitors"]) + 3;
                Application.UnLock();
                amSessionId.Value = CreateVisitorId();
                Response.Cookies.Add(amSessionId);
            }
            // Empty strings and false let pages read these values without null checks until a user
            // signs in.
            Session["userId"] = "";
            Session["userName"] = "";
            Session["firstName"] = "";
            Session["lastName"] = "";
            Session["authenticated"] = false;
            if (Application["rootPath"] == null) {
                Application.Lock();
                // An application path of one character is the site root "/", which already ends in
                // a slash. Any other path gets one appended, so "/shop" becomes "/shop/".
                if (Request.ApplicationPath.Length == 1) {
                    Application["rootPath"] = "/";
                } else {
                    Application["rootPath"] = Request.ApplicationPath + "/";
                }
                Application.UnLock();
            }
        }
        private static string CreateVisitorId() {
            // Eight random bytes become an unsigned 64-bit number written in decimal, from 0 to
            // 18446744073709551615.
            byte[] bytes = new byte[8];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            return System.BitConverter.ToUInt64(bytes, 0).ToString();
        }
        private void Session_End(object sender, System.EventArgs E) {
            Session["userId"] = null;
            Session["firstName"] = null;
            Session["lastName"] = null;
            Session["userName"] = null;
            Session["authenticated"] = null;
        }
        private void Application_BeginRequest(object sender, System.EventArgs E) {
        }
        private void Application_EndRequest(object sender, System.EventArgs E) {
        }
        private void Application_Error(object sender, System.EventArgs E) {
            // Without a session there is nowhere to keep the error text, so the error is left to
            // the default handling.
            if (Context.Session == null) {
                return;
            }
            try {
                System.Exception error = Server.GetLastError();
                string innerEx = error.InnerException.ToString();
                // The summary is the first line of the inner exception's text after its first
                // colon. For "System.FormatException: Bad input\n   at ...", the +2 skips the
                // colon and the space after it, and the newline ends "Bad input". Starting the
                // search at index 1 passes over a colon at index 0.
                int startPos = innerEx.IndexOf(":", 1) + 2;
                int length = innerEx.IndexOf("\n", startPos) - startPos;
                string introEx = innerEx.Substring(startPos, length);
                Session["ErrorSummary"] = introEx;
                Session["ErrorDetails"] = innerEx;
                Server.ClearError();
            } catch (System.Exception) {
                Session["ErrorSummary"] = "An unknown error occurred.";
                Session["ErrorDetails"] = "";
            }
            Server.Transfer("servererror.aspx");
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public global_asax() {
            if (!__initialized) {
                __initialized = true;
            }
        }
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return (System.Web.Profile.DefaultProfile)Context.Profile;
            }
        }
    }
}
namespace __ASP {
    internal class FastObjectFactory_app_global_asax {
        private FastObjectFactory_app_global_asax() {
        }
        private static object Create_ASP_global_asax() {
            return new ASP.global_asax();
        }
    }
}
