/*
 * Turns sign-in error text into an alert for the user and decides whether an error calls for
 * another silent login. Both methods match by substring and test the cases from top to bottom, so
 * the first code found in the message wins. ShowMicroSoftError shows the alert only when a parent
 * page is given. Error_RequireNewSilentLogin returns true for five codes.
 */
using System;
using System.Threading.Tasks;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
    public static class WindowsLoginErrorHandling
    {
        /// <summary>
        /// Most recognized codes, and the default, produce the same NotPossibleToLogin_Err text
        /// with the raw message inserted through string.Format, so the user still sees the original
        /// error. Three cases show a specific message without the raw text.
        /// </summary>
        public static async Task ShowMicroSoftError(string systemErrorMsg, Page parent)
        {
            if (parent != null)
            {
                string msg = string.Empty;
                // A switch with type patterns and when-guards works as an if/else chain. A null
                // message matches no case, because type patterns reject null, so it falls to
                // default without Contains being called.
                switch (systemErrorMsg)
                {
                    case string _ when systemErrorMsg.Contains("COA10001"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10002"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10003"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10004"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10005"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10006"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10007"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("COA10008"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS50020"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS50076"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS500113"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS50173"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS650057"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS700016"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS90002"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS90008"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("AADSTS90135"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("IDX10223"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("IDX10231"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("IDX20803"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("IDX10511"):
                        // A connection failure gets its own text, without the raw message.
                        msg = DalrodexResources.LoginError_ConnectingToDalrodexOnlineFailed_Err;
                        break;
                    case string _ when systemErrorMsg.Contains("User canceled authentication"):
                        // This and the two phrase cases below are matched as exact English
                        // wording, so a differently worded or localized message falls to the
                        // default.
                        msg = DalrodexResources.LoginError_UserCancelMicrosoftLogin_Err;
                        break;
                    case string _ when systemErrorMsg.Contains("The user is not set for Office365 login"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case string _ when systemErrorMsg.Contains("The user is not set for Username/Password. Call /LoginSSO instead"):
                        msg = DalrodexResources.LoginError_UseMicrosoftLoginCredentials_Err;
                        break;
                    default:
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                }
                // Completes when the user dismisses the alert.
                await parent.DisplayAlert(DalrodexResources.ErrorMessageTitle, msg, DalrodexResources.Message_OK);
            }
        }

        /// <summary>
        /// Uses the same first-match substring test. Any code not listed here, including the other
        /// COA and AADSTS codes handled above, and a null message all return false.
        /// </summary>
        public static bool Error_RequireNewSilentLogin(string systemErrorMsg)
        {
            switch (systemErrorMsg)
            {
                case string _ when systemErrorMsg.Contains("COA10001"):
                    return true;
                case string _ when systemErrorMsg.Contains("COA10002"):
                    return true;
                case string _ when systemErrorMsg.Contains("AADSTS50173"):
                    return true;
                case string _ when systemErrorMsg.Contains("IDX10223"):
                    return true;
                case string _ when systemErrorMsg.Contains("IDX10511"):
                    return true;
            }
            return false;
        }
    }
}
