// Stand-in for the phone's browser in the work-account sign-in (MSAL's ICustomWebUi) and for the phone's
// network client (IMsalHttpClientFactory): it opens the authorize address of the sign-in stand-in, which
// answers at once with a redirect carrying the code, and it trusts the stand-in's self-signed certificate.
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
			using (var answer = await Client.GetAsync(authorizationUri, cancellationToken).ConfigureAwait(false))
			{
				if (answer.Headers.Location == null)
					throw new InvalidOperationException("The sign-in page answered " + (int)answer.StatusCode + " without a redirect");
				return answer.Headers.Location;
			}
		}
	}
}
