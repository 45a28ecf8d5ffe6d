/*
 * Draws one list row for a bound Expense, using one of three views that the constructor builds
 * once: the document row, the section box bar and the thin separator block.
 * OnBindingContextChanged swaps View and Height to match each newly bound document and rebuilds
 * the context menu from scratch. Menu items call back into whichever owner page property is set,
 * checked in the order open list, settlement list, allocations page, so an owner must be assigned
 * before a document is bound for its actions to appear. ElementCell2 uses the protected labels and
 * stacks to add its own bindings.
 */
using System;
using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// List row for a document (an Expense as BindingContext): type icon or selection box, the
    /// description with its data lines, the value with its unit, and the status icons. A section
    /// box row (IsListSectionBox not 0) shows its caption with the expand/collapse arrow and
    /// expands or collapses the section on a tap; a separator row shows a thin block. The context
    /// actions hand the document to the page that owns the list.
    /// </summary>
    public class ElementCell : ViewCell
    {
        /// <summary>
        /// Kept protected so ElementCell2 can bind font attributes and text colour on them, and add
        /// its spinner to valueStack, after this constructor has run.
        /// </summary>
        protected Label headerLabel;
        protected Label dataLine1Label;
        protected Label dataLine3Label;
        protected Label valueLabel;
        protected Label valueUnitLabel;
        protected StackLayout valueStack;
        protected StackLayout statusStack;

        /// <summary>
        /// Only one of these three is the cell's View at a time; all are built once here and
        /// swapped in by OnBindingContextChanged.
        /// </summary>
        AbsoluteLayout elementLayout;
        StackLayout sectionBoxStack;
        StackLayout blockStack;

        bool forceUpdateSize;
        bool isSelectionMode;

        /// <param name="forceUpdateSize">The row asks the list to measure it again each time a new document is bound.</param>
        /// <param name="isSelectionMode">The row shows the selection box instead of the type icon and has no context actions.</param>
        public ElementCell(bool forceUpdateSize, bool isSelectionMode)
        {
            this.forceUpdateSize = forceUpdateSize;
            this.isSelectionMode = isSelectionMode;

            var typeImage = new Image { WidthRequest = 25, HeightRequest = 25, Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.Center };
            // The binding path is fixed at construction, so a selection-mode row shows the
            // document's SelectedImage in the icon column for as long as the cell lives.
            typeImage.SetBinding(Image.SourceProperty, isSelectionMode ? "SelectedImage" : "ElementTypeImage");

            headerLabel = new Label { FontSize = 16, LineBreakMode = LineBreakMode.TailTruncation };
            headerLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription");
            headerLabel.SetBinding(Label.FontAttributesProperty, "LineFontAttribute");
            headerLabel.SetBinding(Label.TextColorProperty, "LineTextColor");

            dataLine1Label = new Label { FontSize = 12, TextColor = DataStructure.CellDetailTextColor(), LineBreakMode = LineBreakMode.TailTruncation };
            dataLine1Label.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

            dataLine3Label = new Label { FontSize = 12, TextColor = DataStructure.CellDetailTextColor(), LineBreakMode = LineBreakMode.TailTruncation };
            dataLine3Label.SetBinding(Label.TextProperty, "ExpenseCellDataline3");

            var descriptionStack = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                Children = { headerLabel, dataLine1Label, dataLine3Label }
            };

            valueLabel = new Label { FontSize = 16, HorizontalTextAlignment = TextAlignment.End };
            valueLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline2");
            valueLabel.SetBinding(Label.TextColorProperty, "LineTextColor");

            valueUnitLabel = new Label { FontSize = 12, TextColor = DataStructure.CellDetailTextColor(), HorizontalTextAlignment = TextAlignment.End };
            valueUnitLabel.SetBinding(Label.TextProperty, "ValueUnitCaption");

            valueStack = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                Children = { valueLabel, valueUnitLabel }
            };

            statusStack = new StackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
            // The order of this array is the top-to-bottom order of the small status icons in the
            // last column.
            foreach (string imageProperty in new[] { "DocumentJustAddedDot", "DocumentWarningImage", "LimitExceededWarningImage", "CompletedTypeImage", "AttachmentImage" })
            {
                var statusImage = new Image { WidthRequest = 10, HeightRequest = 10, Aspect = Aspect.AspectFit };
                statusImage.SetBinding(Image.SourceProperty, imageProperty);
                statusStack.Children.Add(statusImage);
            }

            // The grid is 10 narrower and 2 lower than the row and sits at (5, 1), leaving 5 on
            // each side and the last line free for the underline: with a row height of 60 the grid
            // covers 1 to 59 and the underline is drawn from 59 to 60.
            var rowGrid = new Grid
            {
                ColumnSpacing = 5,
                WidthRequest = App.PageWidth - 10,
                HeightRequest = HelperConstants.DocumentElementHeight - 2
            };
            // Fixed widths of 30 and 20 hold the type icon and the status icons; the value column
            // takes what its text needs and the description gets the rest, so a long description
            // is cut at its tail instead of pushing the amount off the row.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Absolute) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Absolute) });
            rowGrid.Children.Add(typeImage, 0, 0);
            rowGrid.Children.Add(descriptionStack, 1, 0);
            rowGrid.Children.Add(valueStack, 2, 0);
            rowGrid.Children.Add(statusStack, 3, 0);

            elementLayout = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth,
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Color.White
            };
            elementLayout.Children.Add(rowGrid, new Point(5, 1));
            elementLayout.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HelperConstants.DocumentElementHeight - 1));

            var sectionCaptionLabel = new Label { FontSize = 16, TextColor = Color.White, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand };
            sectionCaptionLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription");
            var sectionImage = new Image { WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center };
            sectionImage.SetBinding(Image.SourceProperty, "GroupExpandCollapseImage");
            sectionBoxStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 40,
                Padding = new Thickness(15, 0, 15, 0),
                BackgroundColor = HelperConstants.ColorOptionListBar,
                Children = { sectionCaptionLabel, sectionImage }
            };
            // The tap reads BindingContext when it happens, so it acts on the section currently
            // bound rather than the one present at construction, and does nothing while no open
            // list owner is set.
            sectionBoxStack.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    if (BindingContext is Expense sectionBox && _OpenElementsList != null)
                    {
                        await _OpenElementsList.ExpandCollapseSectionHeader(sectionBox);
                    }
                })
            });

            // Its height of 6 matches the Height that OnBindingContextChanged sets for separator
            // rows.
            blockStack = new StackLayout
            {
                HeightRequest = 6,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Children = { new DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine) }
            };

            // The document row is the starting view; OnBindingContextChanged replaces it for
            // separators and section boxes.
            View = elementLayout;
        }

        /// <summary>
        /// Owner pages that the context actions and the section tap call; AddListActions uses only
        /// the first of the three that is set.
        /// </summary>
        public OpenElementsList _OpenElementsList { get; set; }

        public SettlementListPage _SettlementListPage { get; set; }

        public AllocationsPage _AllocationsPage { get; set; }

        public SelectDocumentPage ParentSelectDocumentPage { get; set; }

        /// <summary>
        /// Rows without context actions; ElementCell2 sets it for read-only lists.
        /// </summary>
        protected virtual bool NoListActions => isSelectionMode;

        /// <summary>
        /// Clearing first drops the menu items built for the previously bound document, whose
        /// lambdas still refer to it. A context that is not an Expense keeps the last View but gets
        /// no actions.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            ContextActions.Clear();
            var expense = BindingContext as Expense;
            if (expense == null)
                return;

            // A separator is tested before a section box, so a document flagged as both shows the
            // block.
            if (expense.IsSeparator)
            {
                View = blockStack;
                Height = 6;
            }
            else if (expense.IsListSectionBox != 0)
            {
                View = sectionBoxStack;
                // The section bar's HeightRequest of 40 becomes the row height.
                Height = sectionBoxStack.HeightRequest;
            }
            else
            {
                View = elementLayout;
                Height = HelperConstants.DocumentElementHeight;
                // Allocation lines are in no document list, so their row values are filled here.
                if (expense.IsAllocation)
                    expense.SetListLineValues();
                if (!NoListActions)
                    AddListActions(expense);
            }

            // Runs after View and Height are set, so the list measures the row with its new
            // content.
            if (forceUpdateSize)
                ForceUpdateSize();
        }

        /// <summary>
        /// Items appear in the order they are added, so Delete, added last and marked destructive,
        /// ends each menu. The owner decides the choice: the open list can offer submit, reconcile,
        /// reopen and delete, the settlement list reconcile and delete, the allocations page delete
        /// alone.
        /// </summary>
        void AddListActions(Expense expense)
        {
            // In ExpenseStatusEnum 3 is Open and 0 is ReOpen; these are the two statuses that get
            // the submit item below.
            if (_OpenElementsList != null)
            {
                // Open and unactivated documents can be submitted from the list.
                if (expense.ExpenseStatus == 3 || expense.ExpenseStatus == 0)
                    AddListAction(DalrodexResources.ToolbarButton_SubmitExpense, false, () => _OpenElementsList.SendExpense(expense));
                // The reconcile item needs a non-empty caption, which SetListLineValues leaves
                // empty for documents outside history, and SetReconcileAllowed still true.
                if (!string.IsNullOrEmpty(expense.ReconcileLineActionDescription) && expense.SetReconcileAllowed)
                    AddListAction(expense.ReconcileLineActionDescription, false, () => _OpenElementsList.ReconcileDocument(expense));
                if (expense.AllowReOpen)
                    AddListAction(DalrodexResources.ReOpenDocument_Title_Confirm, false, () => _OpenElementsList.ReopenDocument(expense));
                AddListAction(DalrodexResources.ActionMenu_Delete, true, () => _OpenElementsList.DeleteExpense(expense));
            }
            else if (_SettlementListPage != null)
            {
                if (!string.IsNullOrEmpty(expense.ReconcileLineActionDescription) && expense.SetReconcileAllowed)
                    AddListAction(expense.ReconcileLineActionDescription, false, () => _SettlementListPage.ReconcileDocument(expense));
                AddListAction(DalrodexResources.ActionMenu_Delete, true, () => _SettlementListPage.DeleteExpense(expense));
            }
            else if (_AllocationsPage != null)
            {
                AddListAction(DalrodexResources.ActionMenu_Delete, true, () => _AllocationsPage.DeleteExpense(expense));
            }
        }

        /// <summary>
        /// The callback returns a Task, so the Clicked handler is async and awaits it; each menu
        /// item keeps its own closure over the document it was built for.
        /// </summary>
        void AddListAction(string caption, bool isDestructive, Func<System.Threading.Tasks.Task> action)
        {
            var menuItem = new MenuItem { Text = caption, IsDestructive = isDestructive };
            menuItem.Clicked += async (sender, e) => await action();
            ContextActions.Add(menuItem);
        }
    }
}
