using System;
using System.Linq;
using Xamarin.Forms;
using System.Windows.Input;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZennoRa.Resx;
using Utility;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    /// <summary>
    /// Children are placed at absolute points. Most rows put the caption stack in a low slot (y
    /// about 18) while empty and a high slot (y 8 to 10) once a value exists. The tap gesture, the
    /// unfocus handlers, FormatValueStack and UpdateField move elementStack between those slots
    /// with SetLayoutBounds, so any offset changed in a builder must be changed in those places as
    /// well.
    /// </summary>
    public class DocumentPageElement : AbsoluteLayout
    {
        /// <summary>
        /// The one tap recognizer for the whole row. SetupTabGesture clears every recognizer on the
        /// row before it creates this one, so each builder ends up with a single row tap action.
        /// </summary>
        TapGestureRecognizer focusFieldRecognizer;
        private string elementCaption;
        /// <summary>
        /// String form of the field's current value. It starts as the value passed to the
        /// constructor, builders may rewrite it into a normalised form, and the handlers overwrite
        /// it after parsing input. The Value getter returns it as it stands, so its format depends
        /// on which code wrote it last.
        /// </summary>
        private string elementValue;
        /// <summary>
        /// Allocation percent formatted with two decimals in the app number culture. It is used
        /// only as the first text of the percent entry in the allocation amount layout.
        /// </summary>
        private string elementPercentValue;
        private string fieldName;
        private LabelDocumentCaption elementcaptionLabel;
        private LabelDocumenValue elementValueLabel;
        private LabelAddressValue addresselementValueLabel;
        private DalrodexEditor editorValue;
        private RoundedSwitch booleanField;
        private DoneEntry decimalValue, integerValue, amountPercentValue;
        private EntryHeaderValue settlementDescriptionValue;
        private DalrodexDatePicker dateValue;
        private DalrodexDateTimePicker dateTimeValue;
        private AbsoluteLayout elementStack;
        private StackLayout captionStack, currencyStack;
        private Image checkmarkImage, mandatoryMarkImage, currentPositionImage, homeAddressImage;
        private CustomImageView dropDownImage;
        /// <summary>
        /// isAssigned is the backing store of IsAssigned. Some handlers write it directly to skip
        /// the IsAssigned setter's visibility changes and then call FieldIsAssigned themselves.
        /// formatAsAmountValue selects amount formatting in FormatDecimalValue.
        /// </summary>
        private bool isAssigned, isMandatoryField, formatAsAmountValue, isHomeAddress;
        private Label currencyLabel, percentLabel, amountTitleLabel, percentTitleLabel, placeholderLabel, amountLCYLabel;
        private DocumentPage documentPage;
        private ActivityIndicator indicator;
        /// <summary>
        /// editorHeight is the last editor height that was handled. editorHeightDiffernece is the
        /// fixed gap between the row height and the editor height, taken once on the first
        /// SizeChanged. SetTextControlHeight adds the gap back when the editor grows or shrinks.
        /// </summary>
        private double editorHeight, editorHeightDiffernece;
        private DalrodexUnderline seperatorLine;
        /// <summary>
        /// Set to true for the whole run of AmountValue_Unfocused. This keeps
        /// AmountValue_TextChanged from putting a '-' back into the entry while that handler clears
        /// it.
        /// </summary>
        private bool unfocusingField;
        private MainBarAction browseQuickImagesAction;
        /// <summary>
        /// Last accepted per diem departure or return time. When the page rejects a new pick
        /// against the detail lines, DateTimeValueUnfocused writes this value back into the picker.
        /// </summary>
        private DateTime PreValueDateTime;
        /// <summary>
        /// Settlement selection popup. It is created on the first tap of the more-options action
        /// and shown or hidden on later taps, and the other settlement actions pass it to
        /// CloseSettlementPopupSelection before they navigate.
        /// </summary>
        private SettlementSelectionPopup popup;
        /// <summary>
        /// This element's own copy of the expense's attendees. CreateAttendeesElement fills it
        /// once, when the row is built.
        /// </summary>
        List<AttendeeDetail> attendeeList = new List<AttendeeDetail>();

        /// <summary>
        /// Order matters here. InitializeDocumentPageElement must run first because the builders
        /// use the controls it creates and the HeightRequest it sets, since every underline goes at
        /// HeightRequest - 1. CreateMandatoryMark then fills captionStack before any builder adds
        /// that stack to the layout. CreateCheckmark runs last.
        /// </summary>
        public DocumentPageElement(DocumentPage documentPage, FieldDefinition fieldDefinition, string value)
        {
            this.documentPage = documentPage;
            elementCaption = DocumentExpense.GetFieldCaption(fieldDefinition.FieldName);
            elementValue = value;
            fieldName = fieldDefinition.FieldName;
            isMandatoryField = DocumentExpense.IsMandatory(fieldDefinition.FieldName);
            FieldType = fieldDefinition.FieldType;
            FieldDefinition = fieldDefinition;
            AllowActionClick = true;

            InitializeDocumentPageElement();
            CreateMandatoryMark();

            // ElementIsEnabled holds the real edit permission: the page allows editing and the
            // data structure marks the field editable for this registration type. The row's own
            // IsEnabled below can differ from it, so builders and tap actions that must respect
            // permission check ElementIsEnabled explicitly.
            ElementIsEnabled = documentPage.AllowEdit && DataStructure.IsFieldEditable(FieldName, DocumentExpense.RegistrationType);

            // The expense amount (outside allocations) and the mileage TO address keep the row
            // enabled even when editing is not allowed, so their action buttons still respond.
            // Their entry, GPS button and tap actions check ElementIsEnabled on their own.
            if ((FieldName == "AMOUNT" && DocumentExpense.IsExpense && !DocumentExpense.IsAllocation) || FieldName == "TO" && DocumentExpense.IsMileage)
            {
                IsEnabled = true;
            }
            else if (FieldName == "PD-AMOUNT")
            {
                // PD-AMOUNT stays enabled for its GPS action. Its value layout is disabled in
                // CreateAmountPerDiemElement, so the amount itself cannot be typed there.
                IsEnabled = true;
            }
            else
            {
                IsEnabled = ElementIsEnabled;
            }

            // FieldType and the field name pick the builder, and only that builder adds the input
            // to Children. Some branches add nothing: currency fields under types 2 and 4 only
            // store their code in currencyLabel, and type 7 builds a row only for FROM or TO on a
            // mileage document.
            switch (FieldType)
            {
                case 6:
                    CreateDateElement();
                    break;
                case 5:
                    CreateBooleanElement();
                    break;
                case 0:
                    CreateIntegerElement();
                    break;
                case 1:
                    // A settlement's DESCRIPTION gets the large header layout with document
                    // actions. Every other type 1 field gets the multi-line editor row.
                    if (fieldName == "DESCRIPTION" && DocumentExpense.IsSettlement)
                    {
                        CreateSettlementDescriptionElement();
                    }
                    else
                    {
                        CreateTextElement();
                    }
                    break;
                case 2:
                case 4:
                    if (FieldName == "CURRENCY" || FieldName == "PD-CURRENCY")
                    {
                        // currencyLabel already exists because InitializeDocumentPageElement
                        // created it. The amount builders of other rows place that label, and the
                        // code read here is only remembered on this row.
                        IsAssigned = !string.IsNullOrEmpty(elementValue);
                        currencyLabel.Text = elementValue;
                    }
                    else
                    {
                        CreateCodeElement();
                    }

                    break;
                case 3:
                    // Set from the raw string before building. CreateDecimalElement recomputes it
                    // after formatting, while the amount builders keep this value for their marks.
                    IsAssigned = !string.IsNullOrEmpty(elementValue);

                    // AMOUNT has three layouts. On an allocation line it has an amount/percent
                    // toggle, on an expense it is a large header with actions, and on any other
                    // document it is an ordinary decimal row. The same choice drives the row
                    // height in InitializeDocumentPageElement.
                    if (fieldName == "AMOUNT")
                    {
                        if (DocumentExpense.IsAllocation)
                        {
                            CreateAmountAllocationElement();
                        }
                        else if (DocumentExpense.IsExpense)
                        {
                            CreateAmountElement();
                        }
                        else
                        {
                            CreateDecimalElement();
                        }
                    }
                    else if (fieldName == "PD-AMOUNT")
                    {
                        CreateAmountPerDiemElement();
                    }
                    else
                        CreateDecimalElement();
                    break;
                case 8:
                    // Attendee rows count as assigned as soon as the expense holds at least one
                    // attendee, before any text is shown.
                    IsAssigned = DocumentExpense.attendeeList.Any();
                    CreateAttendeesElement();
                    break;
                case 7:
                    if (FieldName == "FROM" && DocumentExpense.IsMileage)
                    {
                        CreateFromAddressElement();
                    }
                    else if (FieldName == "TO" && DocumentExpense.IsMileage)
                    {
                        CreateToAddressElement();
                    }
                    break;
                case 9:
                    // The per diem departure and return fields get the centred period layout with
                    // rollback validation. Any other type 9 field gets the plain caption plus
                    // date-time picker row.
                    if (FieldName == "P-DEPARTURE DATETIME" || FieldName == "P-RETURN DATETIME")
                    {
                        CreatePerDiemDateTimeElement();
                    }
                    else
                    {
                        CreateDateTimeElement();
                    }
                    break;
            }

            // The checkmark is added after the builder's children, so it is drawn above them at
            // the right edge of the row.
            CreateCheckmark();
        }

        /// <summary>
        /// Detaches handlers from whichever input controls were created. decimalValue gets both the
        /// amount handler set and the decimal handler set removed, because several builders assign
        /// that field with different handlers.
        /// </summary>
        ~DocumentPageElement()
        {
            if (editorValue != null)
            {
                editorValue.Unfocused -= EditorValue_Unfocused;
                editorValue.SizeChanged -= EditorValue_SizeChanged;
                editorValue.TextChanged -= EditorValue_TextChanged;
            }

            if (decimalValue != null)
            {
                decimalValue.Focused -= AmountValue_Focused;
                decimalValue.Unfocused -= AmountValue_Unfocused;
                decimalValue.TextChanged -= AmountValue_TextChanged;
                decimalValue.TextChanged -= DecimalValue_TextChanged;
                decimalValue.Unfocused -= DecimalValue_Unfocused;
                decimalValue.Focused -= DecimalValue_Focused;
            }

            if (integerValue != null)
            {
                integerValue.TextChanged -= IntegerValue_TextChanged;
                integerValue.Unfocused -= IntegerValue_Unfocused;
            }

            if (amountPercentValue != null)
            {
                amountPercentValue.Focused -= AmountPercentValue_Focused;
                amountPercentValue.Unfocused -= AmountPercentValue_Unfocused;
            }

            if (settlementDescriptionValue != null)
            {
                settlementDescriptionValue.Unfocused -= SettlementDescriptionValue_Unfocused;
                settlementDescriptionValue.Focused -= SettlementDescriptionValue_Focused;
            }

            if (dateValue != null)
            {
                dateValue.DateSelected -= DateValue_DateSelected;
                dateValue.Unfocused -= DateValue_Unfocused;
            }

            if (dateTimeValue != null)
            {
                dateTimeValue.DateTimeChangedHandler -= DateTimeValue_DateTimeChangedHandler;
                dateTimeValue.DateTimeUnfocusedHandler -= DateTimeValue_DateTimeUnfocusedHandler;
            }
        }

        /// <summary>
        /// Creates the controls that several builders share and sizes the row. Nothing is added to
        /// Children here. Some controls, such as the date pickers, get their event handlers here
        /// whichever builder later runs.
        /// </summary>
        private void InitializeDocumentPageElement()
        {
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            elementcaptionLabel = new LabelDocumentCaption(elementCaption);
            // isAssigned is still false at this point, so every caption starts large. Builders
            // switch it to small once they know a value exists.
            elementcaptionLabel.CaptionSize = IsAssigned == true ? "Small" : "Large";

            elementValueLabel = new LabelDocumenValue(elementValue, false);
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            // Italic, faded placeholder shown over an empty entry. PlaceholderString sets its
            // text, and FormatValueStack, UpdateField and the focus handlers toggle its
            // visibility.
            placeholderLabel = new Label
            {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Opacity = 0.3,
                FontSize = 17,
                FontAttributes = FontAttributes.Italic,
                WidthRequest = App.PageWidth - 70,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                IsVisible = false
            };

            // Label for the amount in local currency. It is hidden here, and only
            // CreateAmountElement places it, under the amount underline.
            amountLCYLabel = new Label
            {
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 15,
                FontAttributes = FontAttributes.Italic,
                WidthRequest = App.PageWidth - 70,
                Opacity = 0.7,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = false
            };
            
            // Header fields show a large, centred value across the full page width, so their
            // placeholder is made bigger, less faded and centred to match.
            if (IsHeaderField)
            {
                placeholderLabel.Opacity = 0.5;
                placeholderLabel.TextColor = HelperConstants.ColorTextBoxBig;
                placeholderLabel.FontSize = 24;
                placeholderLabel.HorizontalTextAlignment = TextAlignment.Center;
                placeholderLabel.WidthRequest = App.PageWidth;

            }

            // Address label used by the FROM and TO builders. It starts with the caption text, and
            // the builders replace that with the stored address right away.
            addresselementValueLabel = new LabelAddressValue(elementCaption);
            elementStack = new AbsoluteLayout { };
            
            // Horizontal stack holding the caption label and, for most fields, the mandatory mark
            // next to it. The builders then place this stack inside elementStack.
            captionStack = new StackLayout()
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 28
            };

            // Row height and background depend on the layout the builder will use. Header-style
            // fields get taller, transparent rows on the page background, and ordinary fields get
            // the standard white row height. This must be set before the builders place their
            // separators at HeightRequest - 1.
            switch (fieldName)
            {
                case "AMOUNT":
                    if (DocumentExpense.IsAllocation)
                    {
                        // An allocation amount row with the amount/percent toggle is 170 high on
                        // iOS and 210 elsewhere.
                        HeightRequest = (Device.RuntimePlatform == Device.iOS ? 170 : 210);
                        BackgroundColor = Color.Transparent;
                    }
                    else if (DocumentExpense.IsExpense)
                    {
                        HeightRequest = AmountFieldHeight();
                        BackgroundColor = Color.Transparent;
                    }
                    else
                    {
                        HeightRequest = HelperConstants.DocumentElementHeight;
                        BackgroundColor = Color.White;
                    }
                    break;
                case "PD-AMOUNT":
                    // With several destinations per detail allowed, CreateAmountPerDiemElement
                    // adds the GPS action row, so the row grows by 60. On iOS that gives 125 + 60
                    // = 185.
                    var adj = 0;
                    if (DataStructure.PerDiemDetailMultiDestinationAllowed)
                    {
                        adj = 60;
                    }

                    HeightRequest = (Device.RuntimePlatform == Device.iOS ? 125 : 146) + adj;
                    BackgroundColor = Color.Transparent;
                    break;
                case "DESCRIPTION":
                    if (DocumentExpense.IsSettlement)
                    {
                        // The settlement description row also holds the row of document actions,
                        // hence 195 on iOS and 220 elsewhere.
                        HeightRequest = (Device.RuntimePlatform == Device.iOS ? 195 : 220);
                        BackgroundColor = Color.Transparent;
                    }
                    else
                    {
                        HeightRequest = HelperConstants.DocumentElementHeight;
                        BackgroundColor = Color.White;
                    }
                    break;
                case "FROM":
                    HeightRequest = 120;
                    BackgroundColor = Color.Transparent;
                    break;
                case "TO":
                    // Template documents do not get the action row under the TO address, so the
                    // row shrinks from 140 to 80.
                    HeightRequest = documentPage.IsTemplateDocument ? 80 : 140;
                    BackgroundColor = Color.Transparent;
                    break;
                case "P-DEPARTURE DATETIME":
                    HeightRequest = 110; 
                    break;
                case "P-RETURN DATETIME":
                    HeightRequest = 165; 
                    break;
                default:
                    HeightRequest = HelperConstants.DocumentElementHeight;
                    BackgroundColor = Color.White;
                    break;
            }

            // Holds the currency code shown to the right of the amount. It always exists, so
            // CurrencyCode can be read and set on any row, even one that never places the label.
            currencyLabel = new Label
            {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Opacity = 0.7,
                FontSize = 18,
                WidthRequest = 70,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End
            };

            // The '%' sign that takes the currency code's place while the allocation row is in
            // percent mode (see AmountPercent_Toggled).
            percentLabel = new Label
            {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Text = "%",
                Opacity = 0.7,
                FontSize = 18,
                WidthRequest = 50,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                IsVisible = false
            };

            // Starts visible only if the row is already assigned. FieldIsAssigned keeps it in step
            // afterwards, except on header fields.
            checkmarkImage = new Image
            {
                Source = ImageSource.FromFile("checkmark_lightbue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                IsVisible = this.IsAssigned,
                Scale = 0.9
            };

            // Red mark for empty mandatory fields. UpdateMandatoryMark swaps it for a blank image
            // of the same size instead of hiding it, so the caption next to it keeps its position.
            mandatoryMarkImage = new Image
            {
                Source = ImageSource.FromFile("MandatoryMark.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Opacity = 0.7
            };
            
            // Home icon next to an address. It stays hidden until AddressIsHomeAddress is set and
            // address management is enabled.
            homeAddressImage = new Image
            {
                Source = ImageSource.FromFile("homeAddress_darkblue.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                Margin = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 4, 0, 0) : new Thickness(0, 7, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Opacity = 0.9,
                IsVisible = false
            };

            // Date picker shared by the date builder and the Value setter. It starts with no date
            // and hidden, and the value label at the same spot shows the formatted date. DOCUMENT
            // DATE is locked on bank transactions, and the tap action in CreateDateElement reports
            // that.
            dateValue = new DalrodexDatePicker()
            {
                WidthRequest = App.PageWidth - 50,
                NullableDate = null,
                Format = "d",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsEnabled = !DocumentExpense.BankTransaction || FieldName != "DOCUMENT DATE",
                IsVisible = false
            };
            dateValue.DateSelected += DateValue_DateSelected;
            dateValue.Unfocused += DateValue_Unfocused;

            var dayChosenHeight = IsHeaderField ? 50 : 50;
            var scrollerWidth = IsHeaderField ? App.PageWidth - 60 : App.PageWidth - 50;
            // Header fields have no caption row, so the caption becomes the picker's own
            // placeholder. Other fields pass an empty placeholder and show the caption label above
            // the picker.
            dateTimeValue = new DalrodexDateTimePicker(scrollerWidth, dayChosenHeight, DateTime.MaxValue, IsHeaderField)
            {
                PlaceholderString = IsHeaderField ? elementCaption : string.Empty
            };
            dateTimeValue.DateTimeChangedHandler += DateTimeValue_DateTimeChangedHandler;
            dateTimeValue.DateTimeUnfocusedHandler += DateTimeValue_DateTimeUnfocusedHandler;


            // The editor starts disabled. Only the tap action in CreateTextElement enables it, and
            // EditorValue_Unfocused disables it again, so each edit starts with a tap on the row.
            // The IsAssigned setter keeps its visibility in step with IsAssigned.
            editorValue = new DalrodexEditor
            {
                WidthRequest = App.PageWidth - 50,
                IsVisible = IsAssigned,
                VerticalOptions = LayoutOptions.Start,
                IsEnabled = false,
                AutoSize = EditorAutoSizeOption.TextChanges,
                TextColor = Color.Black,
            };
            if (Device.RuntimePlatform == Device.Android)
            {
                editorValue.FontSize = 16;
            }

            booleanField = new RoundedSwitch();
            // OnToggled is assigned, not subscribed to, so this handler replaces any delegate the
            // switch held before.
            booleanField.OnToggled = BooleanField_Toggled;

            // Spinner shown in place of the address arrow or GPS icon while a position lookup
            // runs. It shares a point with that icon, and SetAddressSearchProcess shows one of the
            // two at a time.
            indicator = new ActivityIndicator
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = HelperConstants.ColorProgressIndicatorBigBox,
                IsVisible = false
            };
            // Both properties are bound one way to IsBusy on the element's binding context.
            // SetAddressSearchProcess also sets them directly.
            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);
        }

        /// <summary>
        /// Height of the large expense amount row. Android gets 215, reduced by 60 to 155 on
        /// template documents, which do not show the action row.
        /// </summary>
        private double AmountFieldHeight()
        {
            if (DocumentExpense.IsExpense && FieldName == "AMOUNT")
            {
                double templateOffset = documentPage.IsTemplateDocument ? 60 : 0;

                return (Device.RuntimePlatform == Device.iOS ? 195 : 215) - templateOffset;
            }

            if (DocumentExpense.IsMileage)
                return 140;


            return Device.RuntimePlatform == Device.iOS ? 195 : 215;
        }
        /// <summary>
        /// Commits a date-time pick. For the per diem departure or return, the page validates the
        /// time against the existing detail lines. On failure the error names the offending time,
        /// and the previous time is put back. On success the time becomes the new rollback value,
        /// is stored, and the page is told which field changed.
        /// </summary>
        private async void DateTimeValueUnfocused(DateTime dateTime)
        {
            if (FieldName == "P-DEPARTURE DATETIME")
            {
                if (!documentPage.PerDiemDepartureChangeValidateAgainstDetails(dateTime))
                {
                    var dtStr = DataStructure.FormatTime(dateTime.TimeOfDay, false);
                    var errStr = string.Format(DalrodexResources.PerDiemDetail_DestinationTimeLessThanDeparture_Err, dtStr);
                    // ErrorMessageIsActive stays true exactly as long as the awaited alert is
                    // open, and is cleared only after the user dismisses it.
                    documentPage.ErrorMessageIsActive = true;
                    await documentPage.DisplayAlert(documentPage.CurrentPageTitle, errStr, DalrodexResources.Message_OK);
                    documentPage.ErrorMessageIsActive = false;
                    // Rolls back only the picker. elementValue was not changed on this path, so it
                    // still holds the last accepted time.
                    dateTimeValue.NullableDateTime = PreValueDateTime;
                }
                else
                {
                    // PreValueDateTime is updated before the page is notified, so a later rejected
                    // pick rolls back to this time and not to an older one.
                    PreValueDateTime = dateTimeValue.NullableDateTime;
                    elementValue = dateTime.ToString();
                    documentPage.DateTimeFieldChanged(FieldName);
                }
            }
            else if (FieldName == "P-RETURN DATETIME")
            {
                if (!documentPage.PerDiemReturnChangeValidateAgainstDetails(dateTime))
                {
                    var dtStr = DataStructure.FormatTime(dateTime.TimeOfDay, false);
                    var errStr = string.Format(DalrodexResources.PerDiemDetail_DestinationTimeGreaterThanReturn_Err, dtStr);
                    documentPage.ErrorMessageIsActive = true;
                    await documentPage.DisplayAlert(documentPage.CurrentPageTitle,errStr, DalrodexResources.Message_OK);
                    documentPage.ErrorMessageIsActive = false;
                    dateTimeValue.NullableDateTime = PreValueDateTime;
                }
                else
                {
                    PreValueDateTime = dateTimeValue.NullableDateTime;
                    elementValue = dateTime.ToString();
                    documentPage.DateTimeFieldChanged(FieldName);
                }
            }
            else if (!DataStructure.DateTimeDatatypeContainData(dateTimeValue.NullableDateTime))
            {
                // For other date-time fields, a picker that DataStructure reports as holding no
                // date is given today's date when it loses focus, and the field becomes assigned.
                dateTimeValue.NullableDateTime = DateTime.Today;
                IsAssigned = true;
            }
        }

        /// <summary>
        /// DateTime.MaxValue marks an empty picker, so only real values are handled. On Android the
        /// change itself also runs the commit and validation path. On other platforms that path
        /// waits for the unfocus event.
        /// </summary>
        private void DateTimeValue_DateTimeChangedHandler(object sender, DateTimeChangedEventArgs e)
        {
            if (dateTimeValue.NullableDateTime < DateTime.MaxValue)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    DateTimeValueUnfocused(dateTimeValue.NullableDateTime);
                }

                // The per diem fields are stored only by the validated commit path. Here only the
                // other fields write elementValue and mark themselves assigned immediately.
                if (FieldName != "P-DEPARTURE DATETIME" && FieldName != "P-RETURN DATETIME")
                {
                    elementValue = dateTimeValue.NullableDateTime.ToString();
                    FieldIsAssigned(true);
                }
            }
        }

        /// <summary>
        /// Forwards the picker's unfocus to the shared commit logic with the picker's current
        /// value.
        /// </summary>
        private async void DateTimeValue_DateTimeUnfocusedHandler(object sender, DateTimeUnfocusedEventArgs e)
        {
            DateTimeValueUnfocused(dateTimeValue.NullableDateTime);
        }

        /// <summary>
        /// Enforces the field length from the data structure for this registration type. With a
        /// limit of 40, pasting 45 characters shows the alert and cuts the text to its first 40.
        /// Setting Text raises TextChanged again, and that second pass is within the limit. The
        /// field is assigned whenever the text is not empty.
        /// </summary>
        void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            Editor editControl = sender as Editor;

            int maxFieldLength = DataStructure.GetFieldLength(FieldName, DocumentExpense.RegistrationType);
            if (editControl.Text.Length > maxFieldLength)
            {
                string errMsg = string.Format(DalrodexResources.TextLengthExceeded_Err, DocumentExpense.GetFieldCaption(FieldName), maxFieldLength);
                documentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, errMsg, DalrodexResources.Message_OK);
                editControl.Text = editControl.Text.Substring(0, maxFieldLength);
            }

            IsAssigned = !string.IsNullOrEmpty(editControl.Text);
            
        }

        /// <summary>
        /// Grows the row with the editor: row height = editor height + the gap captured on the
        /// first resize, and never less than 60. If the row was 70 high on iOS, the gap is 70 -
        /// 36.33 = 33.67, so an editor grown to 80 makes the row 113.67. The shared separator line
        /// moves to the new bottom edge.
        /// </summary>
        private void SetTextControlHeight(double height)
        {
            HeightRequest = Math.Max(height + editorHeightDiffernece, 60);
            SetLayoutBounds(seperatorLine, new Rectangle(0, HeightRequest - 1, App.PageWidth, 1));
        }
        private void EditorValue_SizeChanged(object sender, EventArgs e)
        {
            Editor editControl = sender as Editor;

            // On the first resize, the platform's single-line editor height is taken as the
            // baseline, and the row-to-editor gap is fixed from the current row height. Later
            // resizes reuse that gap.
            if (editorHeight == 0)
            {
                editorHeight = Device.RuntimePlatform == Device.iOS ? 36.3333333333 : 39;
                editorHeightDiffernece = HeightRequest - editorHeight;
            }

            // Zero heights from early layout passes are ignored, and an unchanged height skips the
            // relayout.
            if(editControl.Height > 0 && editControl.Height != editorHeight)
            {
                editorHeight = editControl.Height;
                SetTextControlHeight(editControl.Height);
            }
        }

        /// <summary>
        /// Re-lays out the caption and entry while the user types. An empty entry counts as
        /// unassigned, which brings the mandatory mark back and hides the checkmark.
        /// </summary>
        private void DecimalValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            FormatValueStack();

            if (!string.IsNullOrEmpty(decimalValue.Text))
            {
                FieldIsAssigned(true);
            }
            else
            {
                FieldIsAssigned(false);
            }
        }

        /// <summary>
        /// Shows the mark only on an empty mandatory field of an editable, non-template page. In
        /// every other case it shows the blank image, so the mark's slot keeps its width.
        /// </summary>
        private void UpdateMandatoryMark(bool isAssigned)
        {
            if (mandatoryMarkImage != null)
            {
                if (!isAssigned && IsMandatory && documentPage.AllowEdit && !documentPage.IsTemplateDocument)
                {
                    mandatoryMarkImage.Source = ImageSource.FromFile("MandatoryMark.png");
                }
                else
                {
                    mandatoryMarkImage.Source = ImageSource.FromFile("MandatoryMarkBlank.png");
                }
            }
        }

        /// <summary>
        /// Writes the backing flag directly rather than the IsAssigned setter, which calls back
        /// into this method. Then it refreshes both marks.
        /// </summary>
        public void FieldIsAssigned(bool isAssigned)
        {
            this.isAssigned = isAssigned;

            bool checkMarkValue = this.isAssigned;

            // For the expense amount, the mandatory mark treats the field as complete only when a
            // currency code is set as well. An amount of 12.50 with no currency still shows the
            // mark.
            if (FieldName == "AMOUNT" && DocumentExpense.IsExpense)
            {
                checkMarkValue = checkMarkValue == true && !string.IsNullOrEmpty(CurrencyCode) ? true : false;
            }
            UpdateMandatoryMark(checkMarkValue);

            // Header fields never add the checkmark to the tree (see CreateCheckmark), so its
            // visibility is left alone there.
            if (!IsHeaderField)
            {
                checkmarkImage.IsVisible = isAssigned;
            }
        }

        /// <summary>
        /// Nothing happens when the switch already matches the stored value. Two cases refuse a
        /// change and set the switch back to off: accommodation on a per diem detail that covers a
        /// single day, and the cash/private card switch on a bank transaction. Any other change is
        /// stored and marks the data changed. The handler returns true on every path.
        /// </summary>
        private bool BooleanField_Toggled(object sender, ToggledEventArgs e)
        {
            if (DataStructure.EvaluateBooleanString(elementValue) != booleanField.IsToggled)
            {
                if (DocumentExpense.IsPerDiemDetail && FieldName == "PD-ACCOMMODATION" && DocumentExpense.PerDiemDetailDocumentDayCount == 1)
                {
                    booleanField.IsToggled = false;
                    documentPage.DisplayAlert(documentPage.CurrentPageTitle, DalrodexResources.PerDiemDetail_AccommodationMustBeFalse_Msg, DalrodexResources.Message_OK);
                    return true;
                }
                else if (DocumentExpense.BankTransaction && FieldName == "CASH/PRIVATE CARD")
                {
                    // Forcing IsToggled back to false can raise this handler again. That second
                    // call then meets the refusal or the no-change check again and returns without
                    // storing anything.
                    booleanField.IsToggled = false;
                    string errMsg = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("CASH/PRIVATE CARD"));
                    documentPage.DisplayAlert(documentPage.CurrentPageTitle, errMsg, DalrodexResources.Message_OK);
                    return true;
                }
                else
                {
                    // Stored as the boolean's own string form, which GetBooleanValue and
                    // EvaluateBooleanString read back.
                    elementValue = booleanField.IsToggled.ToString();

                    // When only the default currency may be used, the page resets the currency
                    // from the cash/private state. In both branches, existing allocation lines
                    // receive the new cash/private value.
                    if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency && FieldName == "CASH/PRIVATE CARD")
                    {
                        documentPage.SetDefaultCurrency(booleanField.IsToggled);
                        if (DocumentExpense.HaveAllocations && FieldName == "CASH/PRIVATE CARD")
                        {
                            this.documentPage.ChangeCashPrivateValueOnAllocations(booleanField.IsToggled);
                        }
                    }
                    else
                    {
                        if (DocumentExpense.HaveAllocations && FieldName == "CASH/PRIVATE CARD")
                        {
                            this.documentPage.ChangeCashPrivateValueOnAllocations(booleanField.IsToggled);
                        }
                    }
                    // DocumentDataIsChanged ignores the value it is given. Any assignment marks
                    // the page changed and may clear per diem detail amounts.
                    DocumentDataIsChanged = true;
                }
            }

            return true;
        }

        /// <summary>
        /// A cash or private expense locks the currency. With isCashPrivateExpense true, the
        /// currency stack is disabled and its drop-down arrow hidden, after the code has been set.
        /// </summary>
        public void SetDefaultCurrency(string currency, bool isCashPrivateExpense)
        {
            CurrencyCode = currency;
            AllowSelectCurrency(!isCashPrivateExpense);
        }

        /// <summary>
        /// currencyStack and dropDownImage exist only on amount rows (and dropDownImage only on the
        /// expense amount), so on other rows this call does nothing.
        /// </summary>
        public void AllowSelectCurrency(bool allow)
        {
            if (currencyStack != null)
                currencyStack.IsEnabled = allow;

            if (dropDownImage != null)
                dropDownImage.IsVisible = allow;
        }

        /// <summary>
        /// Programmatic focus for the two entry kinds. Type 3 focuses the numeric entry. Type 1
        /// focuses the settlement description when that layout was built, otherwise the editor.
        /// Other types ignore the call.
        /// </summary>
        public async void GiveFocus()
        {
            if (FieldType == 3)
            {
                decimalValue.Focus();
            }
            else if (FieldType == 1)
            {
                if (settlementDescriptionValue != null)
                    settlementDescriptionValue.Focus();
                else
                    editorValue.Focus();
            }
        }

        /// <summary>
        /// Closing the picker without picking fills in today's date. The caption moves to the small
        /// upper slot, the value label shows the formatted date, and the data is marked changed. A
        /// picked date has already been handled by DateValue_DateSelected.
        /// </summary>
        private void DateValue_Unfocused(object sender, FocusEventArgs e)
        {
            if (!dateValue.NullableDate.HasValue)
            {
                dateValue.NullableDate = DateTime.Today;
                IsAssigned = true;
                elementcaptionLabel.CaptionSize = "Small";
                SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                elementValueLabel.Text = DataStructure.FormatDate(dateValue.Date);
                elementValue = dateValue.Date.ToString();
                FieldIsAssigned(true);
                this.DocumentDataIsChanged = true;

            }
        }

        /// <summary>
        /// Moves the caption between the large lower slot (y 18) when the picker holds no date and
        /// the small upper slot (y 10) when it does, and updates the value label and the marks.
        /// </summary>
        private void DateValue_DateSelected(object sender, DateChangedEventArgs e)
        {
            DalrodexDatePicker datePicker = sender as DalrodexDatePicker;
            if (!datePicker.NullableDate.HasValue)
            {
                IsAssigned = false;
                elementValueLabel.Text = datePicker.NullableDate.ToString();
                FieldIsAssigned(false);
                SetLayoutBounds(elementStack, new Rectangle(20, 18, 100, 15));
                elementcaptionLabel.CaptionSize = "Large";

            }
            else
            {
                IsAssigned = true;
                elementcaptionLabel.CaptionSize = "Small";
                SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                elementValueLabel.Text = DataStructure.FormatDate(datePicker.Date);
                FieldIsAssigned(true);
            }
            elementValue = dateValue.Date.ToString();

            // The document date is sent on to the allocation lines through the page after every
            // selection.
            documentPage.ChangeDocumentDateOnAllocations(elementValue);
        }

        /// <summary>
        /// Commits the editor text and disables the editor again, so the next edit needs a tap on
        /// the row. For DESCRIPTION it also clears the page's description-changed flag.
        /// </summary>
        private void EditorValue_Unfocused(object sender, FocusEventArgs e)
        {
            FormatValueStack();
            if (FieldName == "DESCRIPTION")
                documentPage.DescriptionJustChanged = false;

            elementValue = editorValue.Text;

            editorValue.IsEnabled = false;
            DocumentDataIsChanged = true;
        }

        /// <summary>
        /// Clears every recognizer on the row itself. Recognizers on child views, such as the
        /// currency stack, are not touched.
        /// </summary>
        private void ClearTabGesture()
        {
            if (this.GestureRecognizers.Any())
                GestureRecognizers.Clear();
        }

        /// <summary>
        /// Installs the row's single tap action. On amount rows (isAmountField true) it also puts a
        /// recognizer on the currency stack, which must already exist. Tapping the currency opens
        /// the currency lookup, shows an error on bank transactions, and does nothing on allocation
        /// lines or when the element is not enabled.
        /// </summary>
        private void SetupTabGesture(Action action, bool isAmountField = false)
        {
            ClearTabGesture();

            focusFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            if (isAmountField)
            {
                var clickCurrency = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(() =>
                    {
                        if (ElementIsEnabled)
                        {
                            if (DocumentExpense.BankTransaction)
                            {
                                string errMsg = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("CURRENCY"));
                                documentPage.DisplayAlert(documentPage.CurrentPageTitle, errMsg, DalrodexResources.Message_OK);
                            }
                            else if (!DocumentExpense.IsAllocation)
                            {
                                List<String[]> referenceValues = new List<string[]>();
                                string fieldCodeValue = DocumentExpense.PrimaryFieldCodeValue("CURRENCY");
                                // The currency lookup uses the expense's primary currency code and
                                // its reference values. The lookup page opens only when
                                // referenceValues holds entries after this call.
                                DataStructure.GetLookupValues(referenceValues, "CURRENCY", fieldCodeValue, DocumentExpense.GetReferenceValues("CURRENCY"));

                                if (referenceValues.Count > 0)
                                    this.Navigation.PushAsync(new LookupSearchPage(this, referenceValues, DocumentExpense, "CURRENCY", fieldCodeValue, elementCaption), true);
                            }
                        }
                    })
                };
                currencyStack.GestureRecognizers.Add(clickCurrency);

                // The same row tap action is installed in both branches. The amount branch differs
                // only in the extra currency recognizer.
                focusFieldRecognizer.Command = new Command(action);
                GestureRecognizers.Add(focusFieldRecognizer);
            }
            else
            {
                focusFieldRecognizer.Command = new Command(action);
                GestureRecognizers.Add(focusFieldRecognizer);
            }
        }

        /// <summary>
        /// Switch rows (type 5) and header fields get no checkmark. For the others it sits at the
        /// right edge, 45 in from the page width.
        /// </summary>
        private void CreateCheckmark()
        {
            if (!IsHeaderField && FieldType != 5)
            {
                Children.Add(checkmarkImage, new Point(App.PageWidth - 45, 15));
            }
        }

        /// <summary>
        /// AMOUNT, PD-AMOUNT, switches and the per diem date-times are excluded here. AMOUNT and
        /// the per diem date-times put mandatoryMarkImage in their own centred header stack
        /// instead.
        /// </summary>
        private void CreateMandatoryMark()
        {
            captionStack.Children.Add(elementcaptionLabel);

            //leave space for the mark to avoid movement of the caption
            if (fieldName != "AMOUNT" && FieldType != 5 && FieldName != "P-DEPARTURE DATETIME" && FieldName != "P-RETURN DATETIME" && fieldName != "PD-AMOUNT")
            {
                captionStack.Children.Add(mandatoryMarkImage);
            }
        }

        /// <summary>
        /// Switch rows always count as assigned, whatever the stored value. The caption sits at the
        /// left, and the switch sits 100 in from the right edge, with its state taken from the
        /// stored string.
        /// </summary>
        private void CreateBooleanElement()
        {
            IsAssigned = true;
            IsCreated = true;
            bool useValue = DocumentExpense.GetBooleanValue(elementValue);

            booleanField.IsToggled = useValue;

            elementStack.Children.Add(elementcaptionLabel, new Point(0, 4));
            elementStack.Children.Add(booleanField, new Point(App.PageWidth - 100, 0));

            Children.Add(elementStack, new Point(20, 14));

            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));
        }

        /// <summary>
        /// Parses the stored value with the current culture for DOCUMENT DATE and with the app
        /// culture for other date fields. An empty value is first replaced by DateTime.MaxValue
        /// written in that same culture, so it parses back as 'no date'. Text that cannot be parsed
        /// falls back to today.
        /// </summary>
        private void CreateDateElement()
        {
            DateTime dt;

            try
            {
                if (string.IsNullOrEmpty(elementValue))
                {
                    elementValue = DateTime.MaxValue.ToString(FieldName == "DOCUMENT DATE" ? System.Globalization.CultureInfo.CurrentCulture : App.AppLocalCultureInfo);
                }
                dt = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(this.elementValue, FieldName == "DOCUMENT DATE" ? System.Globalization.CultureInfo.CurrentCulture : App.AppLocalCultureInfo);
            }
            catch
            {
                dt = DateTime.Today;
            }

            // MaxValue written as a string loses its sub-second ticks, and the service sends an
            // empty date as 9999-12-31. Any date from DataStructure.MaxDateTime on therefore
            // counts as "no date", as the document reads it.
            IsAssigned = dt < DataStructure.MaxDateTime;

            IsCreated = true;

            // The picker and the value label share the spot below the caption. The picker stays
            // hidden, the label shows the formatted date, and the tap action focuses the picker to
            // open it.
            elementStack.Children.Add(captionStack, new Point(0, 0));
            elementStack.Children.Add(dateValue, new Point(0, 20));
            elementStack.Children.Add(elementValueLabel, new Point(0, 20));

            // An assigned date puts elementStack at y 8 with a small caption. An empty one puts it
            // at y 18 with a large caption and clears the picker.
            if (IsAssigned)
            {
                dateValue.NullableDate = dt;
                elementcaptionLabel.CaptionSize = "Small";
                Children.Add(elementStack, new Point(20, 8));
                FieldIsAssigned(true);
                elementValueLabel.Text = DataStructure.FormatDate(dateValue.Date);
            }
            else
            {
                dateValue.NullableDate = null;
                elementcaptionLabel.CaptionSize = "Large";
                Children.Add(elementStack, new Point(20, 18));
                FieldIsAssigned(false);
            }

            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            SetupTabGesture(() =>
            {
                // On a bank transaction, a locked DOCUMENT DATE explains that it cannot be changed
                // instead of opening the picker. Otherwise an empty row moves its caption up
                // first, then the picker gets focus.
                if (DocumentExpense.BankTransaction && FieldName == "DOCUMENT DATE" && !dateValue.IsEnabled)
                {
                    string errMsg = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("DOCUMENT DATE"));
                    documentPage.DisplayAlert(documentPage.CurrentPageTitle, errMsg, DalrodexResources.Message_OK);
                }
                else
                {
                    if (!IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                    }

                    dateValue.Focus();
                }
            });
        }

        /// <summary>
        /// Same parsing scheme as the date row, but only with the app culture. Here the cut-off is
        /// one hour before DateTime.MaxValue, so a value 30 minutes below MaxValue still counts as
        /// unassigned.
        /// </summary>
        private void CreateDateTimeElement()
        {
            var dt = DateTime.Today;
            TimeSpan maxDate;

            try
            {
                if (string.IsNullOrEmpty(elementValue))
                {
                    elementValue = DateTime.MaxValue.ToString(App.AppLocalCultureInfo);
                }

                dt = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(this.elementValue, App.AppLocalCultureInfo);
            }
            catch
            {
                dt = DateTime.Today;
            }

            // elementValue is rewritten from the parsed value with the current culture's default
            // format. This holds even when parsing failed and today was used.
            elementValue = dt.ToString();
            maxDate = new TimeSpan(0, 1, 0, 0);
            IsAssigned = dt <= DateTime.MaxValue - maxDate;

            IsCreated = true;
            elementStack.Children.Add(captionStack, new Point(0, 0));
            // The picker sits 23 below the caption on iOS and 20 elsewhere. On an assigned row it
            // gets the value and formats its own display.
            elementStack.Children.Add(dateTimeValue, new Point(0, (Device.RuntimePlatform == Device.iOS ? 23 : 20)));

            if (IsAssigned)
            {
                dateTimeValue.NullableDateTime = dt;
                elementcaptionLabel.CaptionSize = "Small";
                Children.Add(elementStack, new Point(20, (Device.RuntimePlatform == Device.iOS ? 8 : 8)));
                FieldIsAssigned(true);
                dateTimeValue.FormatDateTime();
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                Children.Add(elementStack, new Point(20, (Device.RuntimePlatform == Device.iOS ? 18 : 21)));
                FieldIsAssigned(false);
            }

            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            // An empty row moves its caption up before handing focus to the picker.
            SetupTabGesture(() =>
            {
                if (!IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    SetLayoutBounds(elementStack, new Rectangle(20, (Device.RuntimePlatform == Device.iOS ? 10 : 8), 100, 15));
                }
                dateTimeValue.GiveFocus();
            });
        }

        /// <summary>
        /// Numeric entry row. The entry is hidden until the field holds a value or the row is
        /// tapped. Each platform uses its own offsets for the caption and entry, and the tap action
        /// repeats these offsets.
        /// </summary>
        private void CreateIntegerElement()
        {
            integerValue = new DoneEntry
            {
                Keyboard = Keyboard.Numeric,
                Text = this.elementValue,
                WidthRequest = App.PageWidth - 100,
                TextColor = Color.Black,
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                integerValue.FontSize = 14;
            }
            integerValue.TextChanged += IntegerValue_TextChanged;
            integerValue.Unfocused += IntegerValue_Unfocused;

            // Whitespace-only text counts as empty here.
            IsAssigned = !string.IsNullOrWhiteSpace(this.elementValue);
            IsCreated = true;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    elementStack.Children.Add(captionStack, new Point(5, 0));
                    elementStack.Children.Add(integerValue, new Point(5, 18));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(16, 10));
                        integerValue.Text = elementValue;
                        integerValue.IsVisible = true;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(16, 18));
                        integerValue.IsVisible = false;
                    }
                    break;
                case Device.Android:
                    elementStack.Children.Add(captionStack, new Point(11, 0));
                    elementStack.Children.Add(integerValue, new Point(0, 13));
                    integerValue.HeightRequest = 35;
                    integerValue.TextColor = Color.Black;
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(10, 10));
                        integerValue.Text = elementValue;
                        integerValue.IsVisible = true;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(10, 18));
                        integerValue.IsVisible = false;
                    }
                    break;
                default:
                    elementStack.Children.Add(captionStack, new Point(5, 0));
                    elementStack.Children.Add(integerValue, new Point(0, 13));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(16, 10));
                        integerValue.IsVisible = true;
                        integerValue.Text = elementValue;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(16, 18));
                        integerValue.IsVisible = false;
                    }
                    break;
            }
            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            // The tap shows the entry, moves the caption to the upper slot for the platform, then
            // enables and focuses the entry.
            SetupTabGesture(() =>
            {
                if (!IsAssigned)
                {
                    integerValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                        case Device.Android:
                            SetLayoutBounds(elementStack, new Rectangle(10, 10, 100, 15));
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }

                integerValue.IsEnabled = true;
                integerValue.Focus();
            });
        }

        /// <summary>
        /// Parses the text with Convert.ToInt32. Input that cannot be parsed leaves the value at 0
        /// and the text untouched until the branches below. Zero is always stored and shown as
        /// empty: typing 42 stores "42", while typing 0 or letters clears both the entry and
        /// elementValue.
        /// </summary>
        private void IntegerValue_Unfocused(object sender, FocusEventArgs e)
        {
            DoneEntry intControl = (DoneEntry)sender;

            int tempIntegerValue = 0;
            try
            {
                tempIntegerValue = Convert.ToInt32(intControl.Text);
                intControl.Text = tempIntegerValue.ToString();
            }
            catch
            { }

            if (tempIntegerValue > 1e12)
            {
                documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
                intControl.Text = string.Empty;
                tempIntegerValue = 0;
            }
            else if (string.IsNullOrEmpty(intControl.Text))
            {
                // An empty entry moves the caption back to the large lower slot for the platform
                // and brings the mandatory mark back.
                IsAssigned = false;
                editorValue.IsVisible = false;
                elementcaptionLabel.CaptionSize = "Large";

                FieldIsAssigned(false);
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        SetLayoutBounds(elementStack, new Rectangle(16, 18, 100, 15));
                        break;
                    case Device.Android:
                        SetLayoutBounds(elementStack, new Rectangle(10, 18, 100, 15));
                        break;
                    default:
                        SetLayoutBounds(elementStack, new Rectangle(16, 18, 100, 15));
                        break;
                }

                intControl.Text = tempIntegerValue == 0 ? string.Empty : tempIntegerValue.ToString(App.AppLocalCultureInfo);
                
            }
            else
            {
                FieldIsAssigned(true);
                IsAssigned = true;
                intControl.Text = tempIntegerValue == 0 ? string.Empty : tempIntegerValue.ToString(App.AppLocalCultureInfo);
            }

            // Stored with the app culture, and an empty string for 0. The data is marked changed
            // on every unfocus.
            elementValue = tempIntegerValue == 0 ? string.Empty : tempIntegerValue.ToString(App.AppLocalCultureInfo);
            DocumentDataIsChanged = true;
        }

        /// <summary>
        /// Removes the first '.' and the first ',' of the text. Each removal sets Text, which
        /// raises this handler again, so '1.2.3' loses one dot per nested call until '123' is left.
        /// This keeps the numeric keyboard's separators out of the integer.
        /// </summary>
        private void IntegerValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            DoneEntry intControl = (DoneEntry)sender;
            if (intControl.Text.Contains("."))
            {
                int index = intControl.Text.IndexOf(".");
                intControl.Text = intControl.Text.Remove(index, 1);
            }
            if (intControl.Text.Contains(","))
            {
                int index = intControl.Text.IndexOf(",");
                intControl.Text = intControl.Text.Remove(index, 1);
            }

            FormatValueStack();

            if (!string.IsNullOrEmpty(integerValue.Text))
            {
                FieldIsAssigned(true);
            }
            else
            {
                FieldIsAssigned(false);
            }
        }

        /// <summary>
        /// Decimal row. A stored value is normalised first: it is parsed and rewritten with the
        /// field's formatter. If that throws, the raw text is kept. The layout mirrors the integer
        /// row, with a placeholder over the entry.
        /// </summary>
        private void CreateDecimalElement()
        {
            if (!string.IsNullOrEmpty(elementValue))
            {
                double tempAmountDec = 0;
                try
                {
                    tempAmountDec = DataStructure.GetDoubleValueFromString(elementValue);
                    elementValue = DocumentExpense.FormatDoubleValue(FieldName, tempAmountDec, false, true, false);
                }
                catch
                {
                }
            }

            decimalValue = new DoneEntry
            {
                Keyboard = Keyboard.Numeric,
                Text = this.elementValue,
                WidthRequest = App.PageWidth - 100,
                TextColor = Color.Black,
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                decimalValue.FontSize = 14;
                decimalValue.Margin = new Thickness(0);

            }

            // Unlike the amount builders, this entry uses the plain decimal handlers: live layout
            // on text change, format on unfocus, editing form on focus.
            decimalValue.TextChanged += DecimalValue_TextChanged;
            decimalValue.Unfocused += DecimalValue_Unfocused;
            decimalValue.Focused += DecimalValue_Focused;

            // The field is assigned when the formatted text is not blank.
            IsAssigned = !string.IsNullOrWhiteSpace(this.elementValue);
            IsCreated = true;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    elementStack.Children.Add(captionStack, new Point(5, 0));
                    elementStack.Children.Add(decimalValue, new Point(5, 24));
                    // The placeholder sits over the entry and appears only while the value is
                    // empty (see FormatValueStack).
                    elementStack.Children.Add(placeholderLabel, new Point(5, 13));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(16, 8));
                        decimalValue.Text = elementValue;
                        decimalValue.IsVisible = true;

                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(16, 18));
                        decimalValue.IsVisible = false;
                    }
                    break;
                case Device.Android:
                    elementStack.Children.Add(captionStack, new Point(11, 0));
                    elementStack.Children.Add(decimalValue, new Point(9, 15));
                    elementStack.Children.Add(placeholderLabel, new Point(11, 13));
                    decimalValue.HeightRequest = 37;
                    decimalValue.TextColor = Color.Black;
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(10, 10));
                        decimalValue.Text = elementValue;
                        decimalValue.IsVisible = true;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(10, 18));
                        decimalValue.IsVisible = false;
                    }
                    break;
                default:
                    elementStack.Children.Add(captionStack, new Point(5, 0));
                    elementStack.Children.Add(decimalValue, new Point(0, 13));


                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(16, 10));
                        decimalValue.IsVisible = true;
                        decimalValue.Text = elementValue;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(16, 18));
                        decimalValue.IsVisible = false;
                    }

                    break;
            }
            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            // The tap shows the entry, moves the caption up by platform, then enables and focuses
            // the entry.
            SetupTabGesture(() =>
            {
                if (!IsAssigned)
                {
                    decimalValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                        case Device.Android:
                            SetLayoutBounds(elementStack, new Rectangle(10, 10, 100, 15));
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }

                decimalValue.IsEnabled = true;
                decimalValue.Focus();

            });
        }

        /// <summary>
        /// Both separators are mapped to the app decimal separator, so '12,5' and '12.5' reach the
        /// parser in the same form. Values above 1e12 give an alert and clear the entry. Otherwise
        /// the value is rounded to the field's decimal places and written back formatted.
        /// </summary>
        private void DecimalValue_Unfocused(object sender, FocusEventArgs e)
        {
            DoneEntry decControl = (DoneEntry)sender;
            FormatValueStack();
            double dec = DataStructure.GetDoubleFromString(decControl.Text.Replace(",", DataStructure.DecimalSeparator).Replace(".", DataStructure.DecimalSeparator));

            if (dec > 1e12)
            {
                documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
                decControl.Text = string.Empty;
                dec = 0;
            }
            else
            {
                // The amount and the pre-approval amount are formatted as amounts, with grouping.
                bool allowNegative = FieldName == "AMOUNT" || FieldName == "S-PREAPPROVAL AMOUNT";
                var maxPlaces = DocumentExpense.GetMaxDecimalPlaces(fieldName);
                // The value is kept with the decimals that are shown, e.g. 12.34 as 12.3 when one is allowed.
                dec = Math.Round(dec, maxPlaces, MidpointRounding.AwayFromZero);

                var txt = DocumentExpense.FormatDoubleValue(fieldName, dec, allowNegative, true, false);
                // The formatted text is written with SetTextNoDelimiterValidate, not through Text.
                decControl.SetTextNoDelimiterValidate(txt);
            }

            // Stored with the app culture, and as empty when the value is 0. The data is marked
            // changed on every unfocus.
            elementValue = dec == 0 ? string.Empty : dec.ToString(App.AppLocalCultureInfo);
            DocumentDataIsChanged = true;
        }

        /// <summary>
        /// Runs only while the row is enabled. It moves the cursor to the end, hides the
        /// placeholder and rewrites the value in editing form with negatives not allowed. Zero
        /// becomes empty, or '-' when the document expects negative amounts.
        /// </summary>
        private void DecimalValue_Focused(object sender, FocusEventArgs e)
        {
            if (IsEnabled && decimalValue != null)
            {
                int c = decimalValue.Text.Length;
                if (c > 0)
                    decimalValue.CursorPosition = c;

                Entry decControl = (Entry)sender;

                placeholderLabel.IsVisible = false;
                double dec = 0;
                try
                {
                    dec = DataStructure.GetDoubleFromString(decControl.Text);
                    decimalValue.Text = dec == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty : DocumentExpense.FormatDoubleValue(fieldName, dec, false, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Chooses the caption slot for caption-plus-entry rows. With neither a value nor a
        /// placeholder, the entries are shown and the caption is large in the lower slot (16,18 for
        /// a text row on iOS). With either one, the caption shrinks into the upper slot (16,5 on
        /// iOS). Types 2 and 4 use x 21. The numeric entries are enabled again at the end in both
        /// cases.
        /// </summary>
        private void FormatValueStack()
        {
            // A placeholder counts like a value here, because it fills the line under the caption,
            // so the caption is moved up for it as well.
            bool haveDisplayedValue = IsAssigned || HavePlaceholder;
            if (!haveDisplayedValue)
            {
                if (decimalValue != null)
                    decimalValue.IsVisible = true;

                if (editorValue != null)
                    editorValue.IsVisible = true;

                if (integerValue != null)
                    integerValue.IsVisible = true;

                elementcaptionLabel.CaptionSize = "Large";
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        if (FieldType == 2 || FieldType == 4)
                        {
                            SetLayoutBounds(elementStack, new Rectangle(21, 15, 100, 15));
                        }
                        else
                        {
                            SetLayoutBounds(elementStack, new Rectangle(16, 18, 100, 15));
                        }
                        break;
                    case Device.Android:
                        if (FieldType == 2 || FieldType == 4)
                        {
                            SetLayoutBounds(elementStack, new Rectangle(21, 15, 100, 15));
                        }
                        else
                        {
                            SetLayoutBounds(elementStack, new Rectangle(10, 18, 100, 15));
                        }
                        break;
                    default:
                        SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                        break;
                }
            }
            else
            {
                // In this branch the placeholder shows only while the value is empty, so it never
                // overlaps real text.
                placeholderLabel.IsVisible = !IsAssigned;
                // Header fields and switches keep the layout their builder gave them.
                if (!IsHeaderField && FieldType != 5)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            if (FieldType == 2 || FieldType == 4)
                            {
                                SetLayoutBounds(elementStack, new Rectangle(21, 5, 100, 15));
                            }
                            else
                            {
                                SetLayoutBounds(elementStack, new Rectangle(16, 5, 100, 15));
                            }
                            break;
                        case Device.Android:
                            if (FieldType == 2 || FieldType == 4)
                            {
                                SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                            }
                            else
                            {
                                SetLayoutBounds(elementStack, new Rectangle(10, 10, 100, 15));
                            }
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }
            }

            if (integerValue != null)
                integerValue.IsEnabled = true;
            if (decimalValue != null)
                decimalValue.IsEnabled = true;
        }

        /// <summary>
        /// Multi-line editor row. On iOS and Android, the editor and placeholder are children of
        /// the row itself rather than of elementStack, so the row can grow with the editor through
        /// EditorValue_SizeChanged. Only the default platform nests them under the caption. The
        /// editor shows the stored text only when the row is assigned.
        /// </summary>
        private void CreateTextElement(bool forceAddTextField = false)
        {
            IsAssigned = !string.IsNullOrWhiteSpace(elementValue);
            IsCreated = true;

            // The editor's handlers are attached only here, so the editor created in
            // InitializeDocumentPageElement has no handlers on rows built by other builders.
            editorValue.Unfocused += EditorValue_Unfocused;
            editorValue.Focused += EditorValue_Focused;
            editorValue.SizeChanged += EditorValue_SizeChanged;
            editorValue.TextChanged += EditorValue_TextChanged;


            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    elementStack.Children.Add(captionStack, new Point(5, 0));
                    Children.Add(editorValue, new Point(16, 21));
                    Children.Add(placeholderLabel, new Point(16, 23));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(16, 5));
                        editorValue.Text = this.elementValue;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(16, 18));
                    }
                    break;
                case Device.Android:
                    elementStack.Children.Add(captionStack, new Point(11, 0));
                    Children.Add(editorValue, new Point(17, 21));
                    Children.Add(placeholderLabel, new Point(21, 23));
                    editorValue.TextColor = Color.Black;
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(10, 8));
                        editorValue.Text = this.elementValue;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(10, 18));
                    }
                    break;
                default:
                    elementStack.Children.Add(captionStack, new Point(5, 0));
                    elementStack.Children.Add(editorValue, new Point(0, 13));
                    elementStack.Children.Add(placeholderLabel, new Point(0, 13));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(16, 10));
                        editorValue.Text = this.elementValue;
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(16, 18));
                    }
                    break;
            }

            // The shared separator field is used here so that SetTextControlHeight can move it
            // when the editor changes height.
            Children.Add(seperatorLine, new Point(0, HeightRequest - 1));

            // An empty row shows the editor and moves the caption up. Android also gives
            // elementStack a height of 39.25 and sets auto-size on the editor again. The editor is
            // then enabled and focused; EditorValue_Unfocused disables it again.
            SetupTabGesture(() =>
            {
                if (!IsAssigned)
                {
                    editorValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            SetLayoutBounds(elementStack, new Rectangle(16, 5, 100, 15));
                            break;
                        case Device.Android:
                            SetLayoutBounds(elementStack, new Rectangle(10, 10, 100, 39.25));
                            editorValue.AutoSize = EditorAutoSizeOption.TextChanges;
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }

                editorValue.IsEnabled = true;
                editorValue.Focus();
            });
        }

        /// <summary>
        /// Hides the placeholder once the editor has focus, so it does not lie over the typed text.
        /// </summary>
        private void EditorValue_Focused(object sender, FocusEventArgs e)
        {
            placeholderLabel.IsVisible = false;
        }

        /// <summary>
        /// Attendee row. The value label shows the attendee summary when the expense has attendees,
        /// and a tap opens the attendee page for this document. UpdateField (type 8) rebuilds the
        /// summary and the caption slot afterwards.
        /// </summary>
        private void CreateAttendeesElement()
        {
            IsCreated = true;

            elementStack.Children.Add(captionStack, new Point(0, 0));
            elementStack.Children.Add(elementValueLabel, new Point(0, (Device.RuntimePlatform == Device.iOS ? 18 : 21)));

            if (IsAssigned)
            {
                Children.Add(elementStack, new Point(20, (Device.RuntimePlatform == Device.iOS ? 10 : 8)));
                elementValueLabel.Text = DocumentExpense.FormatAttendeeValue();
            }
            else
            {
                Children.Add(elementStack, new Point(20, 15));
            }

            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            foreach (AttendeeDetail a in DocumentExpense.attendeeList)
            {
                attendeeList.Add(a);
            }


            SetupTabGesture(() =>
            {
                if (DocumentExpense.attendeeList.Any())
                {
                    Navigation.PushModalAsync(new AttendeesAddedPage(documentPage));
                }
                else
                {
                    Navigation.PushModalAsync(new AttendeesAddedPage(documentPage));
                }
            });
        }

        /// <summary>
        /// Lookup row. The value label shows the code. A tap asks DataStructure for the values
        /// offered for this field, using the expense's primary code and reference values, and opens
        /// the lookup page with this element only when at least one value exists. An empty row then
        /// moves its caption up.
        /// </summary>
        private void CreateCodeElement()
        {
            IsAssigned = !string.IsNullOrEmpty(elementValue);

            IsCreated = true;
            elementStack.Children.Add(captionStack, new Point(0, 0));
            elementStack.Children.Add(elementValueLabel, new Point(0, (Device.RuntimePlatform == Device.iOS ? 21 : 21)));
            elementStack.Children.Add(placeholderLabel, new Point(0, (Device.RuntimePlatform == Device.iOS ? 13 : 16)));

            if (IsAssigned)
            {
                elementcaptionLabel.CaptionSize = "Small";
                Children.Add(elementStack, new Point(21, 8));
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                Children.Add(elementStack, new Point(21, 15));
            }
            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            SetupTabGesture(() =>
            {
                List<String[]> referenceValues = new List<string[]>();

                string fieldCodeValue = DocumentExpense.PrimaryFieldCodeValue(fieldName);

                DataStructure.GetLookupValues(referenceValues, fieldName, fieldCodeValue, DocumentExpense.GetReferenceValues(fieldName));
                if (referenceValues.Count > 0)
                    this.Navigation.PushAsync(new LookupSearchPage(this, referenceValues, DocumentExpense, fieldName, fieldCodeValue, elementCaption), true);

                if (!IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    SetLayoutBounds(elementStack, new Rectangle(20, 8, 100, 15));
                }
            });

        }

        /// <summary>
        /// Per diem period row. Departure carries the centred period header with the mandatory
        /// mark, and return carries the template action. The stored value is parsed in the current
        /// culture, and the parsed time is kept as PreValueDateTime, the rollback value for a
        /// rejected pick.
        /// </summary>
        private void CreatePerDiemDateTimeElement()
        {
            var headerLabel = new Label
            {
                Text = DalrodexResources.PerDiem_PeriodHeaderTitle,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };

            var headerStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                Children =
                {
                    headerLabel,
                    mandatoryMarkImage,
                },
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };

            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 60, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };

            var underlineStack = new StackLayout()
            {
                Children = { mid },
                Margin = new Thickness(30, 0, 30, 20)
            };


            DateTime dt;
            try
            {
                if (string.IsNullOrEmpty(elementValue))
                {
                    elementValue = DateTime.MaxValue.ToString();
                }

                dt = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(elementValue);
            }
            catch
            {
                dt = DateTime.Today;
            }

            PreValueDateTime = dt;
            TimeSpan maxDate = new TimeSpan(0, 1, 0, 0);
            // Anything within one hour of DateTime.MaxValue counts as no time set.
            IsAssigned = dt <= DateTime.MaxValue - maxDate;

            IsCreated = true;

            MainBarAction selectFromTemplateAction = new MainBarAction(ImageSource.FromFile("PerDiemTemplate_white.png"), ImageSource.FromFile("PerDiemTemplate_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            // Template selection is ignored while AllowActionClick is false. It opens the template
            // list for this page.
            selectFromTemplateAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await Navigation.PushAsync(new TemplateListPage(documentPage, false, TrackerBase.TrackingFunctionEnum.SelevtTemplateCustSourceOnHeader), true);
                }
            };

            StackLayout templateSelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children = { selectFromTemplateAction },
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 1, 0, 0),
                Spacing = 20
            };

            if (IsAssigned)
            {
                dateTimeValue.NullableDateTime = dt;
                FieldIsAssigned(true);
                dateTimeValue.FormatDateTime();
            }
            else
            {
                FieldIsAssigned(false);
            }

            StackLayout main = new StackLayout()
            {
                Margin = new Thickness(30, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth - 60,
                Spacing = 11,
            };

            if (FieldName == "P-DEPARTURE DATETIME")
            {
                main.Children.Add(headerStack);
            }

            main.Children.Add(dateTimeValue);
            main.Children.Add(mid);

            if (FieldName == "P-RETURN DATETIME")
            {
                main.Children.Add(templateSelStack);
            }

            Children.Add(main);

            // The page supplies the initial time for the picker, which can differ from the field's
            // current value.
            SetupTabGesture(() =>
            {
                var initDate = documentPage.GetInitDateTime(FieldName);

                dateTimeValue.GiveFocus(initDate);
            });
        }

        /// <summary>
        /// Route header row for the FROM address. The arrow button asks the page to toggle the
        /// addresses, and a row tap opens the address search for FROM. The stored name is shown
        /// through GetName(false, false), while UpdateField re-reads it with GetName(true, true).
        /// </summary>
        private void CreateFromAddressElement()
        {
            IsCreated = true;

            var routeFieldCaption = DalrodexResources.AttachmentDetails_RouteFieldCaption;
            var headerLabel = new Label
            {
                Text = routeFieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };

            var headerStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                Children =
                {
                    headerLabel,
                    mandatoryMarkImage,
                },
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };

            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };

            currentPositionImage = new Image
            {
                HeightRequest = 20,
                WidthRequest = 20,
                Source = ImageSource.FromFile("toggle_arrow_lightblue.png"),
                Margin = new Thickness(5, 5, 5, 5)
            };

            var positionStack = new StackLayout()
            {
                Children = { currentPositionImage },
                Margin = new Thickness(5, 5, 5, 5)
            };

            // Only the page's ToggleAddresses runs here; the row label is updated later by
            // UpdateField, not by this command.
            var clickCurrentPositionAddress = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    documentPage.ToggleAddresses();
                })
            };
            positionStack.GestureRecognizers.Add(clickCurrentPositionAddress);

            string preValue = DocumentExpense.AddressFrom.GetName(false, false);
            addresselementValueLabel.TextValue = preValue;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    addresselementValueLabel.HeightRequest = 35;
                    break;
                case Device.Android:
                    addresselementValueLabel.HeightRequest = 38;
                    break;
            }

            StackLayout addressTextStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children = { homeAddressImage, addresselementValueLabel },
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            StackLayout textOutStack = new StackLayout()
            {
                Orientation= StackOrientation.Horizontal,
                WidthRequest = App.PageWidth - 100,
                Children = { addressTextStack },
                HorizontalOptions = LayoutOptions.Center
            };
            StackLayout main = new StackLayout()
            {
                Margin = new Thickness(50, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth - 100,
                Spacing = 11,
                Children = { headerStack, textOutStack, mid}
            };

            Children.Add(main);

            // The spinner and the arrow share one point, and SetAddressSearchProcess shows one of
            // the two at a time. Platforms other than iOS and Android get neither.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    Children.Add(indicator, new Point(App.PageWidth - 60, 48));
                    Children.Add(positionStack, new Point(App.PageWidth - 60, 48));
                    break;
                case Device.Android:
                    Children.Add(indicator, new Point(App.PageWidth - 60, 55));
                    Children.Add(positionStack, new Point(App.PageWidth - 60, 55));
                    break;
                default:
                    break;
            }

            // Unlike the TO row, this tap does not check ElementIsEnabled.
            SetupTabGesture(() =>
            {
                Navigation.PushAsync(new AddressSearchPage(this, DocumentExpense, FieldName, null));
            });

        }

        /// <summary>
        /// TO address row. It has the address text, a GPS button that fills in the current
        /// position, and an action row that template documents do not show. Quick images, camera
        /// and attachment actions appear only when mileage attachments are allowed and editing is
        /// on. Quick images also require existing quick images, while the template action is always
        /// there.
        /// </summary>
        private void CreateToAddressElement()
        {
            IsCreated = true;

            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };


            StackLayout underlineStack = new StackLayout()
            {
                Children = { mid},
                Margin = new Thickness(40, 0, 40, 0)
            };

            currentPositionImage = new Image
            {
                HeightRequest = 20,
                WidthRequest = 20,
                Source = ImageSource.FromFile("GpsLocation.png"),
                Margin = new Thickness(5, 5, 5, 5)
            };

            var positionStack = new StackLayout()
            {
                Children = { currentPositionImage },
                Margin = new Thickness(5, 5, 5, 5)
            };

            MainBarAction createFromTemplateAction = new MainBarAction(ImageSource.FromFile("RouteTemplate_lightblue.png"),
            ImageSource.FromFile("RouteTemplate_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            createFromTemplateAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await Navigation.PushAsync(new TemplateListPage(documentPage, false, TrackerBase.TrackingFunctionEnum.SelevtTemplateCustSourceOnTo), true);
                }
            };

            MainBarAction selectPictureAction = new MainBarAction(ImageSource.FromFile("camera_lightblue.png"), ImageSource.FromFile("camera_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectPictureAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await documentPage.CapturePicture();
                }
            };

            MainBarAction selectAttachmentAction = new MainBarAction(ImageSource.FromFile("attachment_lightblue.png"), ImageSource.FromFile("attachment_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectAttachmentAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await documentPage.BrowsePicture();
                }
            };

            browseQuickImagesAction = new MainBarAction(ImageSource.FromFile("quickimagelist_white.png"), ImageSource.FromFile("quickimagelist_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            browseQuickImagesAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await Navigation.PushModalAsync(new BrowseQuickImagePage(documentPage), true);
                }
            };

            StackLayout templateSelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 3, 0, 0),
                Spacing = 20
            };

            if (DataStructure.AllowMileageAttachment && ElementIsEnabled)
            {
                if (documentPage.QuickImagesExists)
                {
                    templateSelStack.Children.Add(browseQuickImagesAction);
                }
                templateSelStack.Children.Add(selectPictureAction);
                templateSelStack.Children.Add(selectAttachmentAction);
            }

            templateSelStack.Children.Add(createFromTemplateAction);


            TapGestureRecognizer clickCurrentPositionAddress = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
            };
            // Ignored without edit permission. It shows the spinner while the page resolves the
            // current position into an address, puts the result in the label, and marks the
            // document changed.
            clickCurrentPositionAddress.Command = new Command(async () =>
            {
                if (ElementIsEnabled)
                {
                    SetAddressSearchProcess(true);
                    string currentPositon = await documentPage.GetCurrentPositionAddress(FieldName);

                    addresselementValueLabel.TextValue = currentPositon;
                    SetAddressSearchProcess(false);

                    documentPage.DocumentDataIsChanged = true;
                }
            });

            positionStack.GestureRecognizers.Add(clickCurrentPositionAddress);

            // Shows the address name, or the address details when the name is empty.
            string preValue = string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressName) ? DocumentExpense.AddressTo.AddressDetails : DocumentExpense.AddressTo.AddressName;
            addresselementValueLabel.TextValue = preValue;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    addresselementValueLabel.HeightRequest = 35;
                    break;
                case Device.Android:
                    addresselementValueLabel.HeightRequest = 34;
                    break;
            }

            StackLayout addressTextStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children = { homeAddressImage, addresselementValueLabel },
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            StackLayout textOutStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = App.PageWidth - 100,
                Children = { addressTextStack },
                HorizontalOptions = LayoutOptions.Center
            };

            StackLayout main = new StackLayout()
            {
                Margin = new Thickness(50, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth - 100,
                Spacing = 11,
                Children = { textOutStack, mid }
            };

            if (!documentPage.IsTemplateDocument)
            {
                main.Children.Add(templateSelStack);
            }

            Children.Add(main);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    Children.Add(indicator, new Point(App.PageWidth - 60, 0));
                    Children.Add(positionStack, new Point(App.PageWidth - 60, 0));
                    break;
                case Device.Android:
                    Children.Add(indicator, new Point(App.PageWidth - 60, 0));
                    Children.Add(positionStack, new Point(App.PageWidth - 60, 0));
                    break;
                default:
                    break;
            }

            // Opens the address search for TO only with edit permission.
            SetupTabGesture(() =>
            {
                if (ElementIsEnabled)
                {
                    Navigation.PushAsync(new AddressSearchPage(this, DocumentExpense, FieldName, null));
                }
            });

        }

        /// <summary>
        /// Shows either the spinner or the position icon. currentPositionImage exists only after
        /// one of the address builders has run.
        /// </summary>
        public void SetAddressSearchProcess(bool isActive)
        {
            currentPositionImage.IsVisible = !isActive;
            indicator.IsVisible = isActive;
            indicator.IsRunning = isActive;
        }

        /// <summary>
        /// The same position lookup as the GPS button, without the permission check and without
        /// marking the document changed.
        /// </summary>
        public async Task FindCurrentAddress()
        {
            SetAddressSearchProcess(true);
            string currentPositon = await documentPage.GetCurrentPositionAddress(FieldName);
            addresselementValueLabel.TextValue = currentPositon;
            SetAddressSearchProcess(false);
        }

        /// <summary>
        /// Per diem amount header. The value layout is disabled, so the amount is shown but cannot
        /// be typed. Per diem documents format the value as P-AMOUNT. Detail documents format it as
        /// PD-AMOUNT and pass whether the detail was modified. Any other document shows an empty
        /// value. With several destinations allowed, a GPS action is added under the amount.
        /// </summary>
        private void CreateAmountPerDiemElement()
        {
            IsCreated = true;

            var earthStack = new AbsoluteLayout { };

            Label perDiemTitle = new Label
            {
                Text = elementCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center

            };

            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };
            StackLayout underlineStack = new StackLayout()
            {
                Children = { mid },
                Margin = new Thickness(40, 0, 40, 0)
            };

            decimalValue = new DoneEntry
            {
                Keyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
                HorizontalOptions = LayoutOptions.Center,
                IsEnabled = !DocumentExpense.BankTransaction && this.ElementIsEnabled,
                
                HorizontalTextAlignment = TextAlignment.Center,
            };

            MainBarAction selectGpsAction = new MainBarAction(ImageSource.FromFile("Location_white.png"), ImageSource.FromFile("Location_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            // While the picker opens, AllowActionClick is cleared, and it is set back only 3
            // seconds after the modal is pushed. This blocks repeated taps.
            selectGpsAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    AllowActionClick = false;
                    var currDt = DateTime.Now;


                    // Rounds the current minute down to a multiple of five: minute 37 gives 37 / 5
                    // = 7, times 5 = 35. At 14:37 the proposed time is 14:35 on the detail's date,
                    // which the page then validates.
                    var currMinute = Convert.ToInt32(currDt.Minute / 5) * 5;

                    var destinationTime = new DateTime(DocumentExpense.PerDiemDetailDate.Year, DocumentExpense.PerDiemDetailDate.Month, DocumentExpense.PerDiemDetailDate.Day, currDt.Hour, currMinute, 0);
                    destinationTime = documentPage.ValidatePerDiemDetailDestinationTime(destinationTime);

                    var postSel = new TimeSpan(destinationTime.Hour, destinationTime.Minute, 0);
                    await Navigation.PushModalAsync(new NavigationPage(new LocationAndTimePicker(DocumentExpense, documentPage, postSel, string.Empty, false)), true);
                    await Task.Delay(3000);
                    AllowActionClick = true;
                }
            };

            StackLayout templateSelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children = { selectGpsAction },
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 20
            };

            string formattedValue = string.Empty;
            if (DocumentExpense.IsPerDiem)
            {
                formattedValue = DocumentExpense.FormatAmountValue("P-AMOUNT", elementValue, true, true);
            }
            else if (DocumentExpense.IsPerDiemDetail)
            {
                bool isModified = DocumentExpense.PerDiemDetailIsModified;
                formattedValue = DocumentExpense.FormatAmountValue("PD-AMOUNT", elementValue, true, isModified);
            }

            decimalValue.SetTextNoDelimiterValidate(formattedValue);
            if (Device.RuntimePlatform == Device.Android)
            {
                decimalValue.WidthRequest = App.PageWidth - 160;
                decimalValue.Margin = new Thickness(80, 0, 80, 0);
                decimalValue.HeightRequest = 55;
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                decimalValue.WidthRequest = App.PageWidth - 200;
                decimalValue.Margin = new Thickness(100, 0, 100, 0);
                decimalValue.HeightRequest = 40;
            }

            currencyStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children = { currencyLabel }
            };

            AbsoluteLayout valuteLayout = new AbsoluteLayout
            {
                IsEnabled = false
            };
            valuteLayout.Children.Add(decimalValue, new Point(0, 0));
            valuteLayout.Children.Add(placeholderLabel, new Point(0, 0));

            StackLayout main = new StackLayout()
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Spacing = 11,
                Children = { perDiemTitle, valuteLayout, underlineStack },
            };

            if (DataStructure.PerDiemDetailMultiDestinationAllowed)
            {
                main.Children.Add(templateSelStack);
            }

            earthStack.Children.Add(main);

            // The currency code floats at the right of the amount: 120 in from the page width, at
            // y 70 on Android and y 60 on iOS.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    earthStack.Children.Add(currencyStack, new Point(App.PageWidth - 120, 70));
                    break;

                case Device.iOS:
                    earthStack.Children.Add(currencyStack, new Point(App.PageWidth - 120, 60));
                    break;
            }

            Children.Add(earthStack, new Point(0, 0));
            Children.Add(seperatorLine, new Point(0, HeightRequest - 1));
        }

        /// <summary>
        /// Allocation line amount. A toggle switches between typing an amount and typing a percent,
        /// and both entries share the spot under the toggle with only one of them visible. The
        /// percent comes from the expense's AmountPct, shown with two decimals. A row tap focuses
        /// the amount entry, and a currency tap does nothing on allocation lines (see
        /// SetupTabGesture).
        /// </summary>
        private void CreateAmountAllocationElement()
        {
            IsCreated = true;

            var amountStack = new AbsoluteLayout { };

            // The toggle calls AmountPercent_Toggled with 0 for amount mode and any other value
            // for percent mode.
            ToggleControl toggleItem = new ToggleControl(100, 40, this.AmountPercent_Toggled);

            double pctDec = DataStructure.GetDoubleFromString(DocumentExpense.AmountPct);
            elementPercentValue = pctDec.ToString("0.00", App.AppNumberCultureInfo);

            string amountFieldCaption = DocumentExpense.GetFieldCaption("AMOUNT");

            amountTitleLabel = new Label
            {
                Text = amountFieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                VerticalTextAlignment = TextAlignment.Center
            };

            percentTitleLabel = new Label
            {
                Text = DalrodexResources.ExpenseAllocation_Percent_FieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                Opacity = 0.5,
                VerticalTextAlignment = TextAlignment.Center
            };

            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 80, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };
            StackLayout underlineStack = new StackLayout()
            {
                Children = { mid },
                Margin = new Thickness(40, 0, 40, 20)
            };

            decimalValue = new DoneEntry
            {
                Keyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };

            // This entry gets no text-changed handler, so the refund '-' fill of
            // AmountValue_TextChanged does not apply to allocation lines.
            decimalValue.Text = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.Amount, true, true);

            decimalValue.Focused += AmountValue_Focused;
            decimalValue.Unfocused += AmountValue_Unfocused;

            amountPercentValue = new DoneEntry
            {
                Keyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
                Text = this.elementPercentValue,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = false
            };
            amountPercentValue.Focused += AmountPercentValue_Focused;
            amountPercentValue.Unfocused += AmountPercentValue_Unfocused;

            if (Device.RuntimePlatform == Device.Android)
            {
                decimalValue.WidthRequest = App.PageWidth - 200;
                decimalValue.HeightRequest = 55;
                amountPercentValue.WidthRequest = App.PageWidth - 200;
                amountPercentValue.HeightRequest = 55;
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                decimalValue.WidthRequest = App.PageWidth - 200;
                decimalValue.HeightRequest = 40;
                amountPercentValue.WidthRequest = App.PageWidth - 200;
                amountPercentValue.HeightRequest = 40;
            }

            // Holds the currency code and the '%' sign side by side, and AmountPercent_Toggled
            // shows exactly one of them.
            currencyStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children = { currencyLabel, percentLabel }
            };
            
            SetupTabGesture(() =>
            {
                decimalValue.Focus();
            }, true);
            

            StackLayout amountAllocStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 11,
                Children = { amountTitleLabel, toggleItem, percentTitleLabel }
            };


            StackLayout centerValueStack = new StackLayout()
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 11,
                Children = { amountAllocStack, decimalValue, amountPercentValue, underlineStack }
            };

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    amountStack.Children.Add(centerValueStack);
                    amountStack.Children.Add(currencyStack, new Point(App.PageWidth - 110, 72));
                    break;
                case Device.Android:
                    amountStack.Children.Add(centerValueStack);
                    amountStack.Children.Add(currencyStack, new Point(App.PageWidth - 95, 90));
                    break;
            }
            Children.Add(amountStack);
            Children.Add(seperatorLine, new Point(0, HeightRequest - 1));
        }

        /// <summary>
        /// Toggle value 0 selects amount mode, and any other value selects percent mode. The active
        /// entry is unfocused first, so its unfocus handler commits its value before the views
        /// swap. Then the title opacity marks the active mode and the other entry gets focus.
        /// </summary>
        public bool AmountPercent_Toggled(double toggleValue)
        {
            if (toggleValue == 0)
            {
                amountPercentValue.Unfocus();
                percentLabel.IsVisible = false;
                currencyLabel.IsVisible = true;
                decimalValue.IsVisible = true;
                amountPercentValue.IsVisible = false;
                amountTitleLabel.Opacity = 1;
                percentTitleLabel.Opacity = 0.5;
                decimalValue.Focus();
            }
            else
            {
                decimalValue.Unfocus();
                percentLabel.IsVisible = true;
                currencyLabel.IsVisible = false;
                decimalValue.IsVisible = false;
                amountPercentValue.IsVisible = true;
                amountTitleLabel.Opacity = 0.5;
                percentTitleLabel.Opacity = 1;
                amountPercentValue.Focus();
            }
            return true;
        }

        /// <summary>
        /// Main expense amount header. A large centred entry has the currency code and a drop-down
        /// arrow at its right, with the local-currency label and the action row below it; template
        /// documents do not get the action row. The entry is disabled on bank transactions and
        /// without edit permission.
        /// </summary>
        private void CreateAmountElement()
        {
            IsCreated = true;

            var amountStack = new AbsoluteLayout { };

            Label headerLabelLine1 = new Label
            {
                Text = elementCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center

            };
            StackLayout headerStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children = { headerLabelLine1, mandatoryMarkImage },
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 0, 0),
                Spacing = 1
            };

            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };
            StackLayout underlineStack = new StackLayout()
            {
                Children = { mid},
                Margin = new Thickness(40, 0, 40, 0)
            };


            MainBarAction selectPictureAction = new MainBarAction(ImageSource.FromFile("camera_lightblue.png"), ImageSource.FromFile("camera_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectPictureAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await documentPage.CapturePicture();
                }
            };

            MainBarAction selectAttachmentAction = new MainBarAction(ImageSource.FromFile("attachment_lightblue.png"), ImageSource.FromFile("attachment_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectAttachmentAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await documentPage.BrowsePicture();
                }
            };
            MainBarAction createFromTemplateAction = new MainBarAction(ImageSource.FromFile("QuickExpenseTemplate_white.png"),
            ImageSource.FromFile("QuickExpenseTemplate_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            createFromTemplateAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await Navigation.PushAsync(new TemplateListPage(documentPage, false, TrackerBase.TrackingFunctionEnum.SelevtTemplateCustSourceOnCurrency), true);
                }
            };

            browseQuickImagesAction = new MainBarAction(ImageSource.FromFile("quickimagelist_white.png"), ImageSource.FromFile("quickimagelist_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            browseQuickImagesAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    await Navigation.PushModalAsync(new BrowseQuickImagePage(documentPage), true);
                }
            };

            StackLayout templateSelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 4, 0, 0),
                Spacing = 20 
            };

            // Quick images, camera and attachment appear only with edit permission, quick images
            // only when some exist; the template action is always added.
            if (ElementIsEnabled)
            {
                if (documentPage.QuickImagesExists)
                {
                    templateSelStack.Children.Add(browseQuickImagesAction);
                }
                templateSelStack.Children.Add(selectPictureAction);
                templateSelStack.Children.Add(selectAttachmentAction);
            }

            templateSelStack.Children.Add(createFromTemplateAction);

            decimalValue = new DoneEntry
            {
                Keyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
                HorizontalOptions = LayoutOptions.Center,
                IsEnabled = !DocumentExpense.BankTransaction && this.ElementIsEnabled,
                
                HorizontalTextAlignment = TextAlignment.Center,
            };

            // The amount comes from the expense itself, not from the value passed to the
            // constructor.
            string formattedValue = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.Amount, true, true);
            decimalValue.SetTextNoDelimiterValidate(formattedValue);

            decimalValue.Focused += AmountValue_Focused;
            decimalValue.Unfocused += AmountValue_Unfocused;
            decimalValue.TextChanged += AmountValue_TextChanged;


            // Drop-down arrow next to the currency code. AllowSelectCurrency hides it and
            // AnimateCurrencyArrow animates it.
            dropDownImage = new CustomImageView
            {
                Source = "triangle_lightblue.png",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Margin = 0,
                HeightRequest = 10,
                WidthRequest = 10,
                Foreground = HelperConstants.ColorDropDownArror,

            };


            currencyStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children = { currencyLabel, dropDownImage }
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                decimalValue.WidthRequest = App.PageWidth - 160;
                decimalValue.Margin = new Thickness(80, 0, 80, 0);
                decimalValue.HeightRequest = 55;
                decimalValue.VerticalTextAlignment = TextAlignment.Center;
                currencyLabel.HeightRequest = 50;
                currencyLabel.VerticalTextAlignment = TextAlignment.Center;
                currencyStack.HeightRequest = 50;
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                decimalValue.WidthRequest = App.PageWidth - 160;
                decimalValue.Margin = new Thickness(80, 0, 80, 0);
                decimalValue.HeightRequest = 40;
            }

            var clickLimit = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                    {
                        if (DocumentExpense.IsLimitValueExceeded)
                        {
                            documentPage.DisplayAlert(documentPage.CurrentPageTitle, "Exceeded !!", DalrodexResources.Message_OK);
                        }
                    })
            };

            // With edit permission, a bank transaction explains that the amount cannot be changed;
            // otherwise the entry gets focus. The true argument also installs the currency lookup
            // tap on currencyStack.
            SetupTabGesture(() =>
            {
                if (ElementIsEnabled)
                {
                    if (DocumentExpense.BankTransaction)
                    {
                        string errMsg = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("AMOUNT"));
                        documentPage.DisplayAlert(documentPage.CurrentPageTitle, errMsg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        decimalValue.Focus();
                    }
                }
            }, true);

            // The placeholder is layered over the entry at the same origin, and the currency stack
            // sits 120 in from the right edge.
            AbsoluteLayout valuteLayout = new AbsoluteLayout();
            valuteLayout.Children.Add(decimalValue, new Point(0, 0));
            valuteLayout.Children.Add(placeholderLabel, new Point(0, 0));

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    valuteLayout.Children.Add(currencyStack, new Point(App.PageWidth - 120, 0));
                    break;

                case Device.iOS:
                    valuteLayout.Children.Add(currencyStack, new Point(App.PageWidth - 120, 2));
                    break;
            }
            
            StackLayout main = new StackLayout()
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Spacing = 11,
                Children = { headerStack, valuteLayout, underlineStack, amountLCYLabel },
            };

            if (!documentPage.IsTemplateDocument)
            {
                main.Children.Add(templateSelStack);
            }

            amountStack.Children.Add(main);

            Children.Add(amountStack, new Point(0, 0));
        }

        /// <summary>
        /// On refund pages an emptied entry is refilled with '-' so the amount is typed as a
        /// negative. This is skipped while AmountValue_Unfocused clears the entry itself.
        /// </summary>
        private void AmountValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (documentPage.IsRefundPage && string.IsNullOrEmpty(decimalValue.Text) && !unfocusingField)
            {
                decimalValue.Text = "-";
            }
        }

        /// <summary>
        /// Settlement header. It has an editable description and actions that add documents to the
        /// settlement. Each action is ignored while AllowActionClick is false, and shows a message
        /// while pre-approval is pending or rejected or the page is not synchronised. Otherwise the
        /// action clears AllowActionClick to block repeat taps, closes the popup and opens the new
        /// document or page.
        /// </summary>
        private void CreateSettlementDescriptionElement()
        {
            IsCreated = true;
            IsAssigned = !string.IsNullOrEmpty(this.elementValue);


            AbsoluteLayout descriptionLayerStack = new AbsoluteLayout { };

            var headerLabel = new Label
            {
                Text = elementCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };
            var headerStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                Children =
                {
                    headerLabel,
                    mandatoryMarkImage,
                },
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };


            DalrodexUnderline mid = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };
            StackLayout underlineStack = new StackLayout()
            {
                Children = { mid},
                Margin = new Thickness(40, 0, 40, 0)
            };


            // This action creates a linked document of kind 2 through CreateNewDocument. The
            // mileage and per diem actions below do the same with their own kinds.
            MainBarAction selectAcontoCardAction = new MainBarAction(ImageSource.FromFile("credit_card_lightblue.png"), ImageSource.FromFile("credit_card_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectAcontoCardAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending ||
                        DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    }
                    else if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        CreateNewDocument(2);
                    }
                    else if (!documentPage.IsSynchronizedWithOnline)
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            };

            MainBarAction selectMilageConfisAction = new MainBarAction(ImageSource.FromFile("car_lightblue.png"), ImageSource.FromFile("car_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectMilageConfisAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending ||
                         DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    }
                    else if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        CreateNewDocument(1);
                    }
                    else
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            };

            MainBarAction selectPerDiemAction = new MainBarAction(ImageSource.FromFile("PerDiemIcon_white.png"), ImageSource.FromFile("PerDiemIcon_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectPerDiemAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending ||
                         DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    }
                    else if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        CreateNewDocument(8);
                    }
                    else
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            };

            MainBarAction selectOpenDocumentsAction = new MainBarAction(ImageSource.FromFile("plus_white.png"), ImageSource.FromFile("plus_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectOpenDocumentsAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending ||
                        DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    }
                    else if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        Navigation.PushAsync(new SelectDocumentPage() { _DocumentPage = documentPage }, true);
                    }
                    else
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            };

            MainBarAction createFromTemplateAction = new MainBarAction(ImageSource.FromFile("QuickSettlementTemplate_white.png"),
            ImageSource.FromFile("QuickSettlementTemplate_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            createFromTemplateAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending ||
                         DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    }
                    else if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        await Navigation.PushAsync(new TemplateListPage(null, false, TrackerBase.TrackingFunctionEnum.SelevtTemplateCustSourceOnSettlement) { SettlementDocument = DocumentExpense }, true);
                    }
                    else
                    {
                        documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            };

            // With all three document actions in the row, this button opens the popup that holds
            // the open-documents and template actions. The popup is created on the first tap, and
            // later taps toggle it.
            MainBarAction selectPopupAction = new MainBarAction(ImageSource.FromFile("AssistMoreOptions_white.png"), ImageSource.FromFile("AssistMoreOptions_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            selectPopupAction.MainAction = async () =>
            {
                if (AllowActionClick)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending ||
                        DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    }
                    else if (documentPage.IsSynchronizedWithOnline)
                    {
                        if (popup == null)
                        {
                            popup = new SettlementSelectionPopup(selectOpenDocumentsAction, DalrodexResources.SettlementList_SelectDocument, createFromTemplateAction, DalrodexResources.SettlementList_CreateFromTemplate);
                            documentPage.ShowSettlementPopupSelection(popup);
                        }
                        else
                        {
                            if (popup.IsVisible)
                            {
                                documentPage.CloseSettlementPopupSelection(popup);
                            }
                            else
                            {
                                documentPage.ShowSettlementPopupSelection(popup);
                            }
                        }
                    }
                    else
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            };

            StackLayout templateSelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 2, 0, 0),
                Spacing = 20
            };

            // count is the number of document kinds enabled. Only when all three actions are in
            // the row do the open-documents and template actions move into the popup. Otherwise
            // they sit in the row directly.
            int count = 0;

            if (DataStructure.ExpenseEnabled)
            {
                templateSelStack.Children.Add(selectAcontoCardAction);
                count++;
            }

            if (DataStructure.MileageEnabled)
            {
                templateSelStack.Children.Add(selectMilageConfisAction);
                count++;
            }

            if (DataStructure.PerDiemEnabled)
            {
                templateSelStack.Children.Add(selectPerDiemAction);
                count++;
            }

            if (count == 3)
                templateSelStack.Children.Add(selectPopupAction);
            else
            {
                templateSelStack.Children.Add(selectOpenDocumentsAction);
                templateSelStack.Children.Add(createFromTemplateAction);
            }

            // The description entry shows the stored text. Its unfocus handler stores the text and
            // updates the marks.
            settlementDescriptionValue = new EntryHeaderValue()
            {
                Text = elementValue
            };
            settlementDescriptionValue.Unfocused += SettlementDescriptionValue_Unfocused;
            settlementDescriptionValue.Focused += SettlementDescriptionValue_Focused;
            if (Device.RuntimePlatform == Device.Android)
            {
                settlementDescriptionValue.HeightRequest = 55;
                settlementDescriptionValue.Margin = new Thickness(50, 0, 50, 0);
                settlementDescriptionValue.WidthRequest = App.PageWidth - 100;
            }
            else
            {
                settlementDescriptionValue.HeightRequest = 40;
                settlementDescriptionValue.Margin = new Thickness(50, 0, 50, 0);
                settlementDescriptionValue.WidthRequest = App.PageWidth - 100;
            }

            SetupTabGesture(() =>
            {
                settlementDescriptionValue.Focus();
            });

            // The placeholder is layered over the description entry at the same origin.
            AbsoluteLayout descriptionValueLayout = new AbsoluteLayout();

            descriptionValueLayout.Children.Add(settlementDescriptionValue, new Point(0, 0));
            descriptionValueLayout.Children.Add(placeholderLabel, new Point(0, 0));

            StackLayout main = new StackLayout()
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Spacing = 11,
                Children = { headerStack, descriptionValueLayout, underlineStack, templateSelStack }
            };

            descriptionLayerStack.Children.Add(main);

            Children.Add(descriptionLayerStack);
            Children.Add(seperatorLine, new Point(0, HeightRequest - 1));
        }

        /// <summary>
        /// Creates a new document linked to this settlement. The id is the UTC time with
        /// millisecond precision in the format string's pattern, plus a '.expense' extension.
        /// Defaults load first, then this settlement's id and dynamic field values are copied in,
        /// and lookups with a single possible value are filled before the new page opens.
        /// </summary>
        private async Task CreateNewDocument(int belogngsTo)
        {
            DateTime utcDate = DateTime.UtcNow;
            string expExtension = ".expense";
            string expId = utcDate.ToString("Exp_yyyyMMddHHmmssfff") + expExtension;

            Expense newExpense = new Expense(expId, belogngsTo);

            await newExpense.LoadDefaultValuesAsync();
            newExpense.InsertSettlementDefaultValues(this.DocumentExpense.ExpenseId, this.DocumentExpense.dynFieldValues);
            newExpense.InsertLookupValuesIfOnlyOne();

            // The new page is flagged as created from a settlement.
            await Navigation.PushAsync(new DocumentPage(newExpense, true, false, false, false) { DocumentCreatedFromSettlement = true });
        }

        /// <summary>
        /// Parses the percent with ',' or '.' as the decimal separator and rounds it to 4 places.
        /// 100 or more clears the entry, and other values show two decimals, so 12.5 becomes 12.50.
        /// The allocation definition then checks the percent. On rejection the user is alerted and
        /// the percent and amount are cleared. Otherwise the amount derived from the percent is
        /// rounded to 4 places, shown, stored and written back to the allocations.
        /// </summary>
        private async void AmountPercentValue_Unfocused(object sender, FocusEventArgs e)
        {
            Entry decControl = (Entry)sender;
            double tempAmountDec = 0;

            try
            {
                tempAmountDec = DataStructure.GetDoubleFromString(decControl.Text.Replace(",", DataStructure.DecimalSeparator).Replace(".", DataStructure.DecimalSeparator));
                tempAmountDec = Math.Round(tempAmountDec, 4);
                if (tempAmountDec >= 100)
                {
                    amountPercentValue.Text = string.Empty;
                }
                else
                {
                    amountPercentValue.Text = tempAmountDec.ToString("0.00", App.AppNumberCultureInfo);
                }
            }
            catch
            {
                amountPercentValue.Text = string.Empty;
            }

            // AmountPct is written with the app number culture before the allocation definition is
            // asked to update from it.
            DocumentExpense.AmountPct = tempAmountDec.ToString(App.AppNumberCultureInfo);
            
            if (!AllocationDefinition.UpdatePctAmountFromId())
            {
                await documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, string.Format(DalrodexResources.Allocation_PctAmountToBig_Err, AllocationDefinition.MasterPctAmount().ToString()), DalrodexResources.Message_OK);
                amountPercentValue.Text = string.Empty;
                DocumentExpense.AmountPct = string.Empty;
                amountPercentValue.Focus();
                amountPercentValue.Text = string.Empty;
                DocumentExpense.Amount = string.Empty;
            }
            else
            {
                double newAmount = AllocationDefinition.GetAmountFromPct(DocumentExpense.AllocationId);
                newAmount = Math.Round(newAmount, 4);
                decimalValue.Text = DocumentExpense.FormatDoubleValue("AMOUNT", newAmount, true, true, false);
                elementValue = newAmount.ToString(App.AppLocalCultureInfo);
                DocumentExpense.Amount = newAmount.ToString(App.AppLocalCultureInfo);
                AllocationDefinition.UpdateAmountFromId(true);
            }
        }

        /// <summary>
        /// Commits the expense or allocation amount. The sign must match the document: positive
        /// normally, negative when IsNegativeAmount is set. A wrong sign reverts to the previous
        /// value, and zero clears the field. On a normal document 12.5 is stored and -12.5 reverts;
        /// on a negative-amount document it is the other way round. Allocation rules and the
        /// local-currency amount are updated afterwards.
        /// </summary>
        private async void AmountValue_Unfocused(object sender, FocusEventArgs e)
        {
            Entry decControl = (Entry)sender;
            double tempAmountDec = 0;
            // The previous value is kept so that a rejected sign, a refused allocation or a
            // declined confirmation can restore it.
            string amountFieldBefore = elementValue;
            DocumentDataIsChanged = true;
            unfocusingField = true;

            try
            {
                string input = decControl.Text;
                // Only iOS maps both ',' and '.' to the app decimal separator; other platforms
                // parse the text as typed.
                if (Device.OS == TargetPlatform.iOS)
                {
                    input = decControl.Text.Replace(",", DataStructure.DecimalSeparator);
                    input = input.Replace(".", DataStructure.DecimalSeparator);
                }

                tempAmountDec = DataStructure.GetDoubleFromString(input);
                tempAmountDec = Math.Round(tempAmountDec, 4);

                // Amounts above 1e12 give an alert and clear the entry. Anything else is rounded
                // to 4 places and written back formatted as an amount.
                if (tempAmountDec > 1e12)
                {
                    documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
                    decimalValue.Text = string.Empty;
                    tempAmountDec = 0;
                }
                else
                {
                    DocumentExpense.GetMaxDecimalPlaces("AMOUNT");
                    var txt = DocumentExpense.FormatDoubleValue("AMOUNT", tempAmountDec, true, true, false);
                    decimalValue.SetTextNoDelimiterValidate(txt);
                }
            }
            catch
            {
                decimalValue.Text = string.Empty;
            }

            if (tempAmountDec > 0 && !DocumentExpense.IsNegativeAmount || tempAmountDec < 0  && DocumentExpense.IsNegativeAmount)
            {
                elementValue = tempAmountDec.ToString(App.AppLocalCultureInfo);
            }
            else if (tempAmountDec == 0)
            {
                elementValue = string.Empty;
                decimalValue.Text = string.Empty;
            }
            else
            {
                elementValue = amountFieldBefore;
                decimalValue.Text = elementValue;
            }

            // The expense receives the result of the sign check before the allocation rules run,
            // and those rules may restore the previous value.
            DocumentExpense.Amount = elementValue;
            // On an allocation line, the allocation definition may refuse the new amount. The
            // entry and the expense then go back to the previous value, and the alert shows the
            // master amount that limits it.
            if (DocumentExpense.IsAllocation)
            {
                if (!AllocationDefinition.UpdateAmountFromId(false))
                {
                    decimalValue.Text = amountFieldBefore;
                    string dispVal = DocumentExpense.FormatDoubleValue("AMOUNT", AllocationDefinition.MasterAmount(DocumentExpense.AllocationId), true, true, false);
                    await documentPage.DisplayAlert("Expense", string.Format(DalrodexResources.Allocation_AmountToBig_Err, dispVal), DalrodexResources.Message_OK);
                    elementValue = amountFieldBefore;
                    DocumentExpense.Amount = amountFieldBefore;
                }
            }
            else if (DocumentExpense.HaveAllocations)
            {
                bool continuteAllocation;
                // Changing the header amount removes the existing allocations. A single allocation
                // is removed without asking; with more than one, the user must confirm first.
                if (AllocationDefinition.Allocations.Count == 1)
                {
                    continuteAllocation = true;
                }
                else
                {
                    continuteAllocation = await documentPage.DisplayAlert("Expense", DalrodexResources.Allocation_ChangeHeaderAmount_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                }

                if (continuteAllocation)
                {
                    // The allocations are cleared in the definition and in the expense, the page
                    // fields are refreshed, and the new amount becomes the header amount.
                    // Declining restores the previous amount everywhere.
                    AllocationDefinition.Clear();
                    DocumentExpense.allocationList.Clear();
                    documentPage.UpdateFields(true);
                    AllocationDefinition.HeaderAmount = tempAmountDec;
                }
                else
                {
                    elementValue = amountFieldBefore;
                    decimalValue.Text = elementValue;
                    DocumentExpense.Amount = elementValue;
                }
            }



            // The backing field is set before FormatValueStack, which reads IsAssigned to choose
            // the caption slot. FieldIsAssigned then refreshes the marks.
            isAssigned = !string.IsNullOrEmpty(decimalValue.Text);
            FormatValueStack();
            FieldIsAssigned(isAssigned);

            // The local-currency amount is refreshed last, after the final value is known, and
            // only then is the unfocus flag dropped.
            documentPage.UpdateAmountLCY();
            unfocusingField = false;
        }

        /// <summary>
        /// Hides the placeholder once the description has focus.
        /// </summary>
        private void SettlementDescriptionValue_Focused(object sender, FocusEventArgs e)
        {
            placeholderLabel.IsVisible = false;
        }

        /// <summary>
        /// Stores the description text, sets the assigned state from it, re-lays out the row and
        /// updates the marks.
        /// </summary>
        private void SettlementDescriptionValue_Unfocused(object sender, FocusEventArgs e)
        {
            elementValue = settlementDescriptionValue.Text;
            isAssigned = !string.IsNullOrEmpty(settlementDescriptionValue.Text);
            FormatValueStack();
            FieldIsAssigned(isAssigned);
        }

        /// <summary>
        /// Shows the amount in editing form, with negatives not allowed. Zero becomes empty, or '-'
        /// on documents that expect negative amounts, so the user types only digits.
        /// </summary>
        private void AmountValue_Focused(object sender, FocusEventArgs e)
        {
            Entry decControl = (Entry)sender;

            placeholderLabel.IsVisible = false;
            double dec = 0;
            try
            {
                dec = DataStructure.GetDoubleFromString(decControl.Text);
                DocumentExpense.GetMinDecimalPlaces("AMOUNT", false);

                decimalValue.Text = dec == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty : DocumentExpense.FormatDoubleValue("AMOUNT", dec, false, true, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The percent entry uses the same editing form as the amount entry, with the amount
        /// field's rules.
        /// </summary>
        private void AmountPercentValue_Focused(object sender, FocusEventArgs e)
        {
            double dec = 0;
            try
            {
                dec = DataStructure.GetDoubleFromString(amountPercentValue.Text);
                DocumentExpense.GetMinDecimalPlaces("AMOUNT", false);

                amountPercentValue.Text = dec == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty : DocumentExpense.FormatDoubleValue("AMOUNT", dec, false, true, false);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Read from the page on every access, so the element always works on the page's current
        /// expense.
        /// </summary>
        Expense DocumentExpense
        {
            get { return documentPage.DocumentExpense; }
        }

        /// <summary>
        /// Brings the caption, marks and visible value back in line with the data after outside
        /// changes. Attendee rows rebuild their summary, text rows read the editor, code and date
        /// rows read the value label, switches re-read elementValue, address rows re-read the
        /// expense, and per diem date-times re-parse. Each type uses the same slots as its builder.
        /// At the end the placeholder shows only while the field is unassigned.
        /// </summary>
        public void UpdateField()
        {
            if (FieldType == 8)
            {
                elementValueLabel.Text = DocumentExpense.FormatAttendeeValue();
                if (string.IsNullOrEmpty(elementValueLabel.Text))
                {
                    IsAssigned = false;
                    elementcaptionLabel.CaptionSize = "Large";

                    FieldIsAssigned(false);
                    SetLayoutBounds(elementStack, new Rectangle(20, 18, 100, 15));
                }
                else
                {
                    FieldIsAssigned(true);
                    IsAssigned = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    SetLayoutBounds(elementStack, new Rectangle(20, (Device.RuntimePlatform == Device.iOS ? 10 : 8), 100, 15));
                }
            }
            else
            if (FieldType == 1)
            {
                if (string.IsNullOrEmpty(editorValue.Text))
                {
                    IsAssigned = false;
                    elementcaptionLabel.CaptionSize = "Large";
                    FieldIsAssigned(false);
                    SetLayoutBounds(elementStack, new Rectangle(16, 18, 100, 15));
                }
                else
                {
                    FieldIsAssigned(true);
                    IsAssigned = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                        case Device.Android:
                            SetLayoutBounds(elementStack, new Rectangle(10, 8, 100, 15));
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }
            }
            else
            if (FieldType == 2 || FieldType == 4)
            {
                // For code rows, FormatValueStack runs after the marks are set and may move the
                // caption again for the platform.
                if (string.IsNullOrEmpty(elementValueLabel.Text))
                {
                    IsAssigned = false;
                    elementcaptionLabel.CaptionSize = "Large";

                    FieldIsAssigned(false);
                    SetLayoutBounds(elementStack, new Rectangle(20, 18, 100, 15));
                }
                else
                {
                    IsAssigned = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            SetLayoutBounds(elementStack, new Rectangle(20, 8, 100, 15));
                            break;
                        case Device.Android:
                            SetLayoutBounds(elementStack, new Rectangle(20, 8, 100, 15));
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 8, 100, 15));
                            break;
                    }
                    FieldIsAssigned(true);
                }
                FormatValueStack();
            }
            else if (FieldType == 6)
            {
                if (string.IsNullOrEmpty(elementValueLabel.Text))
                {
                    IsAssigned = false;
                    elementcaptionLabel.CaptionSize = "Large";
                    FieldIsAssigned(false);
                    SetLayoutBounds(elementStack, new Rectangle(20, 18, 100, 15));
                }
                else
                {
                    FieldIsAssigned(true);
                    IsAssigned = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                            break;
                        case Device.Android:
                            SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                            break;
                        default:
                            SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }
            }
            else if (FieldType == 5)
            {
                // Switches take their state from elementValue, not from the expense.
                booleanField.IsToggled = DocumentExpense.GetBooleanValue(elementValue);
            }
            else if (FieldType == 7)
            {
                // Addresses are re-read with GetName(true, true), and the spinner is shown around
                // the read.
                SetAddressSearchProcess(true);
                string currentPositon = FieldName == "FROM" ?  DocumentExpense.AddressFrom.GetName(true, true) :  DocumentExpense.AddressTo.GetName(true, true);

                addresselementValueLabel.TextValue = currentPositon;
                SetAddressSearchProcess(false);
            }
            else if (FieldType == 9)
            {
                // Same parsing and one-hour cut-off as the builder. An empty value puts
                // DateTime.MaxValue into the picker, which marks it as empty.
                if (FieldName == "P-DEPARTURE DATETIME" || FieldName == "P-RETURN DATETIME")
                {
                    DateTime dt;

                    try
                    {
                        if (string.IsNullOrEmpty(elementValue))
                        {
                            elementValue = DateTime.MaxValue.ToString();
                        }

                        dt = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(elementValue);
                    }
                    catch
                    {
                        dt = DateTime.Today;
                    }

                    TimeSpan maxDate = new TimeSpan(0, 1, 0, 0);
                    IsAssigned = dt <= DateTime.MaxValue - maxDate;

                    if (IsAssigned)
                    {
                        dateTimeValue.NullableDateTime = dt;
                        FieldIsAssigned(true);
                        dateTimeValue.FormatDateTime();
                    }
                    else
                    {
                        dateTimeValue.NullableDateTime = DateTime.MaxValue;
                        FieldIsAssigned(false);
                    }
                }
            }

            placeholderLabel.IsVisible = !IsAssigned;
        }

        /// <summary>
        /// The action exists only on the expense amount row and on the mileage TO row. On other
        /// rows this does nothing.
        /// </summary>
        public void QuickImageActionButtonVisibility(bool isVisible)
        {
            if (browseQuickImagesAction != null)
            {
                browseQuickImagesAction.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// These public methods give pages opened with this element (lookup and address search)
        /// access to the owning page.
        /// </summary>
        public void RecalculateDistance()
        {
            documentPage.SetDistanceField();
        }

        public void UpdateMandatoryFields()
        {
            documentPage.UpdateMandatoryFields();
        }

        public void UpdateDescriptionFromExpenseType(string expenseTypeDescription)
        {
            documentPage.UpdateDescriptionFromExpenseType(expenseTypeDescription);
        }

        /// <summary>
        /// Reformats the decimal entry from elementValue. FormatAsAmountValue chooses amount
        /// formatting, and the entry is written with SetTextNoDelimiterValidate.
        /// </summary>
        void FormatDecimalValue()
        {
            if (decimalValue != null)
            {
                decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatAmountValue(FieldName, elementValue, FormatAsAmountValue, true));
            }

        }

        public bool AddressIsHomeAddress
        {
            get
            {
                return isHomeAddress;
            }
            set
            {
                isHomeAddress = value;
                // The home icon shows only when the address is the home address and address
                // management is enabled.
                if (homeAddressImage != null)
                    homeAddressImage.IsVisible = value && DataStructure.AddressManagementEnabled;
            }
        }

        public bool ElementIsEnabled { get; set; }

        /// <summary>
        /// Setting this property reformats the entry immediately from the stored value.
        /// </summary>
        public bool FormatAsAmountValue
        {
            get
            {
                return formatAsAmountValue;
            }
            set
            {
                formatAsAmountValue = value;
                FormatDecimalValue();
            }
        }

        /// <summary>
        /// Outside changes enter here. For all types except 7 and 8, the value is stored and
        /// written into the expense first. Then the controls for that type are refreshed, the
        /// country is synchronised to the allocation lines, and UpdateField re-syncs the layout.
        /// </summary>
        public string Value
        {
            get
            {
                return elementValue;
            }
            set
            {
                if (FieldType != 8 && FieldType != 7)
                {
                    elementValue = value;
                    if (editorValue != null)
                        editorValue.Text = value;

                    if (elementValueLabel != null)
                        elementValueLabel.Text = value;

                    // The expense is updated before the type-specific refresh below, so that
                    // refresh already reads the new value.
                    DocumentExpense.InsertFieldValue(fieldName, value, FieldType);
                }


                // Addresses only update their label here. The value is not written into the
                // expense by this setter.
                if (FieldType == 7)
                {
                    addresselementValueLabel.TextValue = value;
                }
                else if (FieldType == 3)
                {
                    elementValue = value;


                    // The expense amount is shown with amount formatting. Other decimals go
                    // through FormatDecimalValue, whose format depends on FormatAsAmountValue. In
                    // both cases focus is dropped while the entry is disabled, and then the entry
                    // is enabled again.
                    if (FieldName == "AMOUNT")
                    {
                        decimalValue.IsEnabled = false;
                        decimalValue.Text = DocumentExpense.FormatAmountValue("AMOUNT", value, true, true);
                        decimalValue.Unfocus();
                        decimalValue.IsEnabled = true;
                    }
                    else
                    {
                        decimalValue.IsEnabled = false;
                        decimalValue.Unfocus();
                        decimalValue.IsEnabled = true;
                        FormatDecimalValue();
                    }

                    // Assignment follows the formatted entry text, not the value that was passed
                    // in.
                    IsAssigned = !string.IsNullOrEmpty(decimalValue.Text);
                    FormatValueStack();
                }
                else if (FieldType == 6)  // expense date
                {
                    DateTime dt;
                    try
                    {
                        if (string.IsNullOrEmpty(elementValue))
                        {
                            elementValue = DateTime.MaxValue.ToString(FieldName == "DOCUMENT DATE" ? System.Globalization.CultureInfo.CurrentCulture : App.AppLocalCultureInfo);
                        }
                        dt = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(this.elementValue, FieldName == "DOCUMENT DATE" ? System.Globalization.CultureInfo.CurrentCulture : App.AppLocalCultureInfo);
                    }
                    catch
                    {
                        dt = DateTime.Today;
                    }
                    // Same parsing and cut-off as CreateDateElement.
                    IsAssigned = dt < DataStructure.MaxDateTime;

                    if (IsAssigned)
                    {
                        dateValue.NullableDate = dt;
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(20, 10));
                        FieldIsAssigned(true);
                        elementValueLabel.Text = DataStructure.FormatDate(dateValue.Date);
                    }
                    else
                    {
                        dateValue.NullableDate = null;
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(20, 18));
                        FieldIsAssigned(false);
                    }
                }
                else
                {
                    // Code, text, integer and attendee rows. Attendees rebuild their summary; for
                    // the others the value itself goes into the label. ClearPendingField runs for
                    // this field with a scratch list that is then emptied, and the page re-checks
                    // which fields are visible.
                    elementValueLabel.Text = FieldType == 8 ? DocumentExpense.FormatAttendeeValue() : value;

                    List<string> changedFieldNames = new List<string>();
                    DocumentExpense.ClearPendingField(fieldName, changedFieldNames);
                    changedFieldNames.Clear();

                    documentPage.UpdateVisibilityForDocumentFields();
                    if (string.IsNullOrEmpty(value))
                    {
                        IsAssigned = false;
                        elementcaptionLabel.CaptionSize = "Large";

                        FieldIsAssigned(false);
                        SetLayoutBounds(elementStack, new Rectangle(20, 15, 100, 15));
                    }
                    else
                    {
                        FieldIsAssigned(true);
                        IsAssigned = true;
                    }

                    FormatValueStack();
                }

                // Country changes are passed on to the allocation lines.
                if (DocumentExpense.HaveAllocations && this.FieldName == "COUNTRY/REGION")
                {
                    documentPage.ChangeCountryCodeOnAllocations(value);
                }

                UpdateField();
            }
        }

        /// <summary>
        /// Drops focus from whichever text entries exist. This runs their unfocus handlers, which
        /// commit any pending input.
        /// </summary>
        public void UnFocusField()
        {
            if (settlementDescriptionValue != null)
            {
                settlementDescriptionValue.Unfocus();
            }

            if (editorValue != null)
            {
                editorValue.Unfocus();
            }

            if (decimalValue != null)
            {
                decimalValue.Unfocus();
            }
        }

        /// <summary>
        /// True for fields that their builder lays out as a large centred header on the matching
        /// kind of document. AMOUNT counts only on expense documents and is an ordinary decimal row
        /// elsewhere. Header rows get no checkmark, and FormatValueStack leaves their caption
        /// alone.
        /// </summary>
        bool IsHeaderField
        {
            get
            {
                switch (FieldName)
                {
                    case "AMOUNT":
                        return DocumentExpense.IsExpense;
                    case "PD-AMOUNT":
                        return DocumentExpense.IsPerDiemDetail;
                    case "DESCRIPTION":
                        return DocumentExpense.IsSettlement;
                    case "FROM":
                    case "TO":
                        return DocumentExpense.IsMileage;
                    case "P-DEPARTURE DATETIME":
                    case "P-RETURN DATETIME":
                        return DocumentExpense.IsPerDiem;
                }

                return false;
            }
        }

        /// <summary>
        /// Changing the mandatory flag refreshes the marks at once with the current assigned state.
        /// </summary>
        public bool IsMandatory
        {
            get
            {
                return isMandatoryField;
            }
            set
            {
                isMandatoryField = value;
                FieldIsAssigned(IsAssigned);
            }
        }

        /// <summary>
        /// Write-only, and the assigned value is ignored: any assignment marks the page changed. On
        /// per diem detail documents, a change to any of the listed fields also clears the detail
        /// amount on the page.
        /// </summary>
        public bool DocumentDataIsChanged
        {
            set
            {
                documentPage.DocumentDataIsChanged = true;

                if (DocumentExpense.IsPerDiemDetail)
                {
                    switch (FieldName)
                    {
                        case "PD-ACCOMMODATION":
                        case "PD-BREAKFAST":
                        case "PD-LUNCH":
                        case "PD-DINNER":
                        case "PD-DRINKS":
                        case "PD-TRANSPORT":
                        case "PD-ENTERTAINMENT":
                            documentPage.ClearPerDiemDetailAmount();
                            break;
                    }
                }
            }
        }

        public bool IsCreated { get; set; }

        /// <summary>
        /// Reads false and ignores writes on rows without a currency stack.
        /// </summary>
        public bool IsCurrencyCodeVisible
        {
            get
            {
                if (currencyStack == null)
                    return false;
                else
                    return currencyStack.IsVisible;
            }
            set
            {
                if (currencyStack != null)
                    currencyStack.IsVisible = value;
            }
        }

        /// <summary>
        /// currencyLabel always exists, so this works on any row. Setting the code syncs the
        /// allocation lines and refreshes the amount's mandatory mark, which needs both a code and
        /// an amount. Except during the page's first start-up, it also refreshes the local-currency
        /// amount.
        /// </summary>
        public string CurrencyCode
        {
            get
            {
                return currencyLabel.Text;
            }
            set
            {
                currencyLabel.Text = value;

                if (DocumentExpense.HaveAllocations && documentPage != null)
                {
                    documentPage.ChangeCurrencyCodeOnAllocations(value);
                }

                if (FieldName == "AMOUNT")
                {
                    UpdateMandatoryMark(!string.IsNullOrEmpty(value) && this.IsAssigned);
                }

                if (documentPage != null && !documentPage.IsFirstStartUp)
                    documentPage.UpdateAmountLCY();

            }
        }

        public string ElementCaption
        {
            get
            {
                return elementcaptionLabel.Text;
            }
            set
            {
                elementcaptionLabel.Text = value;
            }
        }

        /// <summary>
        /// Write-only. Only types 0 to 4 use a placeholder; other types ignore it. Setting it
        /// re-lays out the row, since a placeholder moves the caption to the upper slot.
        /// </summary>
        public string PlaceholderString
        {
            set
            {
                switch (FieldType)
                {
                    case 3:
                    case 0:
                    case 1:
                    case 2:
                    case 4:
                        {
                            placeholderLabel.Text = value;
                            placeholderLabel.IsVisible = !string.IsNullOrEmpty(value);
                            FormatValueStack();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Gate that the header action buttons check before they act. Some actions clear it for the
        /// duration of their work to block repeated taps.
        /// </summary>
        public bool AllowActionClick { get; set; }

        /// <summary>
        /// Whitespace-only text counts as no placeholder.
        /// </summary>
        bool HavePlaceholder
        {
            get { return !string.IsNullOrEmpty(placeholderLabel.Text) && !string.IsNullOrWhiteSpace(placeholderLabel.Text); }
        }

        public string FieldName
        {
            get { return fieldName; }
        }

        public int FieldType { get; set; }

        /// <summary>
        /// Draws attention to the currency selector. The arrow turns red while it grows to 2.5
        /// times its size, holds for 0.5 seconds, then fades back to its colour and shrinks back.
        /// ColorTo is not awaited, so each colour fade runs alongside the following scale.
        /// </summary>
        public async Task AnimateCurrencyArrow()
        {
            if (dropDownImage != null)
            {

                dropDownImage.ColorTo(HelperConstants.ColorDropDownArror, Xamarin.Forms.Color.Red, t => dropDownImage.Foreground = t);
                await dropDownImage.ScaleTo(2.5, 400);
                await Task.Delay(500);
                dropDownImage.ColorTo(Xamarin.Forms.Color.Red, HelperConstants.ColorDropDownArror, t => dropDownImage.Foreground = t);
                await dropDownImage.ScaleTo(1, 400);
            }
        }

        /// <summary>
        /// Pulses the quick image button to 1.3 times its size and back, with a short pause
        /// between.
        /// </summary>
        public async Task AnimateQuickImageAction()
        {
            if (browseQuickImagesAction != null)
            {
                await browseQuickImagesAction.ScaleTo(1.3, 400);
                await Task.Delay(200);
                await browseQuickImagesAction.ScaleTo(1, 400);
            }
        }

        public FieldDefinition FieldDefinition { get; set; }

        /// <summary>
        /// Setting this shows the editor and the value label only while assigned, and updates the
        /// marks through FieldIsAssigned. Handlers that must keep the editor visible while it is
        /// empty write the backing field instead.
        /// </summary>
        public bool IsAssigned
        {
            get
            {
                return isAssigned;
            }
            set
            {
                isAssigned = value;

                if (editorValue != null)
                    editorValue.IsVisible = isAssigned;

                if (elementValueLabel != null)
                {
                    elementValueLabel.IsVisible = isAssigned;
                    if (checkmarkImage != null)
                    {
                        FieldIsAssigned(isAssigned);
                    }
                }
            }
        }
    }
}
