/*
 * Shows a full-screen company selection page with no navigation bar: a titled top bar above the
 * company list, laid out by the document page template.
 */
using Xamarin.Forms;

using ZennoRa.Resx;

namespace ZennoRa
{
	public class CompanyListSelectionPage : ContentPage
	{
		DocumentPageTopBar pageTopBar;
		CompanyListView companyListView;
		bool isModalPage;

		public CompanyListSelectionPage ()
		{
			NavigationPage.SetHasNavigationBar (this, false);

			InitializeCompanyListSelectionPage ();
			SetupCompanyListSelectionPage ();
		}

		void InitializeCompanyListSelectionPage ()
		{
			companyListView = new CompanyListView () { IsModalPage = IsModalPage };
			pageTopBar = new DocumentPageTopBar (DalrodexResources.SelectCompany_PageTitle);
		}

		void SetupCompanyListSelectionPage ()
		{
			Content = new DocumentPageTemplate (pageTopBar, companyListView, false);
		}

		/// <summary>
		/// The list view is created while this flag is still false, so it starts non-modal. The
		/// setter passes each later value on to it.
		/// </summary>
		public bool IsModalPage {
			get {
				return isModalPage;
			}
			set {
				isModalPage = value;
				companyListView.IsModalPage = value;
			}
		}
	}
}
