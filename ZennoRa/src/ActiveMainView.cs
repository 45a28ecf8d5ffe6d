/*
 * Static record of which main-view page is showing, using the int page constants below. Setting
 * ActivePage stores the number and also remembers the latest open-documents tab or history tab in
 * its own property. A caller can then return to the tab last used in each group, even after
 * visiting another page.
 */
using System.Net.NetworkInformation;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
	public static class ActiveMainView
	{
		/// <summary>
		/// This backing field is public. Writing it directly bypasses the ActivePage setter, so
		/// LastActiveOpenPage and LastActiveHistoryPage are not updated.
		/// </summary>
		public static int activePage;
		//-------------------------------
		public const int OpenPageTab1 = 0;
		public const int OpenPageTab2 = 1;
		public const int CreatePage = 2;
		public const int HistorySentPageTab1 = 3;
		public const int HistorySentPageTab2 = 4;
		public const int HistoryApprovedPageTab1 = 5;
		public const int HistoryApprovedPageTab2 = 6;
		//-------------------------------
		public static int ActivePage { get => activePage; set
			{
				activePage = value;
				// Values not listed here, such as CreatePage (2), change only activePage. For
				// example, going from HistorySentPageTab2 to CreatePage leaves
				// LastActiveHistoryPage at 4.
				switch (activePage)
				{
					case OpenPageTab1:
					case OpenPageTab2:
						LastActiveOpenPage = value;
						break;

					case HistorySentPageTab1:
					case HistorySentPageTab2:
					case HistoryApprovedPageTab1:
					case HistoryApprovedPageTab2:
						LastActiveHistoryPage = value;
						break;
				}
			}
		}

		public static int LastActiveHistoryPage { get; set; }

		public static int LastActiveOpenPage { get; set; }

		public static int ActiveButtonAction { get; set; }

		/// <summary>
		/// Values of ActiveButtonAction: the main bar's open documents and history buttons.
		/// </summary>
		public static class ActiveButtonActions
		{
			public const int SeeDocuments = 0;
			public const int SeeHistory = 2;
		}
	}
}
