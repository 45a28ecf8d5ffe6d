/*
 * Holds one settlement row for a data-bound Xamarin.Forms list. Setters raise PropertyChanged so
 * bound views refresh. The constructor stores the header, details, id and selection, derives the
 * initial colors and font from the selection flag, and looks up the matching settlement expense
 * once. The pre-approval properties read that cached expense.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace ZennoRa
{
	public class SettlementDescription : INotifyPropertyChanged 
	{

		private string settlementHeader;
		private string settlementDetails;
		private Guid settlementGuid;
		private bool settlementSelected;
		private Color lineColor;
		private Color descriptionColor;
		private FontAttributes fontHeader;
		private Expense settlementDocument;

		public event PropertyChangedEventHandler PropertyChanged;

		public SettlementDescription (string settleHeader, string settleDesc, Guid id, bool isSelected )
		{

			this.settlementHeader  = settleHeader;
			this.settlementDetails = settleDesc;
			this.settlementGuid    = id;
			settlementSelected = isSelected;
			// Selected rows use the subtitle color for line and description with a bold header.
			// Unselected rows use black, the cell detail color and no bold. These are initial
			// values only, and setting SettlementSelected later does not recompute them.
			lineColor = isSelected ? DataStructure.SubTitleColor() : Color.Black;
			descriptionColor = isSelected ? DataStructure.SubTitleColor() : DataStructure.CellDetailTextColor();
			fontHeader = isSelected ? FontAttributes.Bold : FontAttributes.None;

			SetCurrentSettlement();

		}

		/// <summary>
		/// Looks for a reminder flagged as a settlement whose ExpenseId equals the stored id. Find
		/// yields null when nothing matches, and any exception during the lookup also leaves the
		/// document null.
		/// </summary>
		private void SetCurrentSettlement()
		{
			try
			{
				settlementDocument = App.ExpensesFolder.reminderList.Find(x => x.IsSettlement && x.ExpenseId == settlementGuid);
			}
			catch
			{
				settlementDocument = null;
			}
		}

		/// <summary>
		/// Reports Unknown when no settlement expense was found.
		/// </summary>
		public Expense.PreApprovalStatusEnum SettlementPreApprovalStatus
		{
			get
			{
				if (settlementDocument == null)
				{
					return Expense.PreApprovalStatusEnum.Unknown;
				}
				return settlementDocument.PreApprovalStatus;
			}
		}
		public Guid SettlementGuid
		{
			// Only stores the id. It neither repeats the lookup nor raises PropertyChanged.
			set { settlementGuid = value; }
			get { return settlementGuid; }
		}
		public string SettlementHeader
		{
			set 
			{ 
				settlementHeader = value;
				if (PropertyChanged != null)
				{
					PropertyChanged (this, new PropertyChangedEventArgs ("SettlementHeader"));
				}
			}
			get { return settlementHeader; }
		}

		public string SettlementDetails
		{
			set 
			{ 
				settlementDetails = value;
				if(PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("SettlementDetails"));
				}
			}
			get { return settlementDetails; }
		}

		public bool SettlementSelected
		{
			set 
			{ 
				settlementSelected = value; 
				if(PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("SettlementSelected"));
				}
			}
			get { return settlementSelected; }
		}

		/// <summary>
		/// Returns three spaces when no document exists or its status is not Pending, Approved or
		/// Rejected.
		/// </summary>
		public string HistoryStatusLine
		{
			get
			{
				if (settlementDocument == null)
				{
					return "   ";
				}
				switch (settlementDocument.PreApprovalStatus)
				{
				case Expense.PreApprovalStatusEnum.Pending:
					return Resx.DalrodexResources.Settlement_PendingPreApproval_Text;
				case Expense.PreApprovalStatusEnum.Approved:
					return Resx.DalrodexResources.Settlement_PreApprovalApproved_Text;
				case Expense.PreApprovalStatusEnum.Rejected:
					return Resx.DalrodexResources.Settlement_PreApprovalRejected_Text;
				default:
					return "   ";
				}
			}
			// The assigned value is ignored, and any assignment just raises PropertyChanged so
			// bindings re-read the getter.
			set
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("HistoryStatusLine"));
				}
			}
		}

		/// <summary>
		/// True only when a settlement document exists and its status is anything other than
		/// Unknown.
		/// </summary>
		public bool DocumentStatusIsVisible
		{
			get
			{
				if (settlementDocument == null)
				{
					return false;
				}
				return (!(settlementDocument.PreApprovalStatus == Expense.PreApprovalStatusEnum.Unknown));
			}
			set
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("DocumentStatusIsVisible"));
				}
			}
		}

		public Color LineColor
		{
			set 
			{ 
				lineColor = value; 
				if(PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("LineColor"));
				}
			}
			get{ return lineColor;}
		}

		public Color DescriptionColor
		{
			set 
			{ 
				descriptionColor = value; 
				if(PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("DescriptionColor"));
				}
			}
			get{ return descriptionColor;}
		}

		public FontAttributes FontHeader
		{
			set{
				fontHeader = value;
				if (PropertyChanged != null) {
					PropertyChanged (this, new PropertyChangedEventArgs ("FontHeader"));
				}
			}
			get{ return fontHeader; }
		}

	}
}
