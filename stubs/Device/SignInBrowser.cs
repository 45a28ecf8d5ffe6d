// Stand-in for the phone's browser in the work-account sign-in (MSAL's ICustomWebUi) and for the phone's
// network client (IMsalHttpClientFactory): its sign-in page asks for the account as a prompt, prefilled with
// the app's login hint, and sends it to the authorize address of the sign-in stand-in, which answers with a
// redirect carrying the code (or the refusal); it trusts the stand-in's self-signed certificate.
using System;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;

namespace ZennoRa.Device
{
	public class SignInBrowser : ICustomWebUi, IMsalHttpClientFactory
	{
		/// <summary>The phone's one network client; it trusts the stand-ins' self-signed certificate on this machine.</summary>
		internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler
		{
			AllowAutoRedirect = false,
			ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
				errors == SslPolicyErrors.None || request.RequestUri.IsLoopback,
		});

		public HttpClient GetHttpClient() => Client;

		public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
		{
			string hint = System.Web.HttpUtility.ParseQueryString(authorizationUri.Query)["login_hint"];
			string account = await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() =>
				DeviceHost.CurrentPage.DisplayPromptAsync("Sign in", "Work account", "Next", "Cancel", initialValue: hint)).ConfigureAwait(false);
			if (account == null)
				throw new OperationCanceledException("The user closed the sign-in page");
			using (var answer = await Client.GetAsync(authorizationUri + "&login=" + Uri.EscapeDataString(account), cancellationToken).ConfigureAwait(false))
			{
				if (answer.Headers.Location == null)
					throw new InvalidOperationException("The sign-in page answered " + (int)answer.StatusCode + " without a redirect");
				return answer.Headers.Location;
			}
		}
	}
}
