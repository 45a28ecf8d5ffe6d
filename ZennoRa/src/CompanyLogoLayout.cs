/*
 * Shows a 42×42 company logo, or when no image is available, a template image with up to two
 * initials from the company name laid over it. Both constructors and the string UpdateLogo
 * overload turn the guid text into a Guid and pass on to the Guid overload, which clears the
 * children and rebuilds the content on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ZennoRa
{
    public class CompanyLogoLayout : AbsoluteLayout
    {
        Image CompanyImage;

        public CompanyLogoLayout(string companyName, Guid companyGuid, bool fromList)
        {
            UpdateLogo(companyName, companyGuid, fromList);
        }

        /// <summary>
        /// An empty or unparsable guid string becomes Guid.Empty instead of throwing.
        /// </summary>
        public CompanyLogoLayout (string companyName, string companyGuidStr, bool fromList)
        {
            Guid companyGuid = ParseCompanyToGuid(companyGuidStr);
            UpdateLogo(companyName, companyGuid, fromList);
        }

        public void UpdateLogo(string companyName, string companyGuidStr, bool fromList)
        {
            Guid companyGuid = this.ParseCompanyToGuid(companyGuidStr);
            this.UpdateLogo(companyName, companyGuid, fromList);
        }

        /// <summary>
        /// Children are cleared first so repeated calls replace the logo instead of stacking
        /// images.
        /// </summary>
        public void UpdateLogo(string companyName, Guid companyGuid, bool fromList)
        {
            this.CompanyImage = new Image();
            this.Children.Clear();
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    CompanyImage.HeightRequest = 42;
                    CompanyImage.WidthRequest = 42;

                    break;
                case Device.Android:
                    CompanyImage.HeightRequest = 42;
                    CompanyImage.WidthRequest = 42;
                    // Only Android also fixes the layout's own height, at 50.
                    this.HeightRequest = 50;
                    break;
                default:
                    CompanyImage.HeightRequest = 42;
                    CompanyImage.WidthRequest = 42;
                    break;
            }
            CompanyImage.Source = DataStructure.GetCompanyImage(companyGuid, fromList);
            if (CompanyImage.Source == null)
            {
                // Fallback: the template image goes first and the initials label at the same point
                // on top, so the text is drawn over it.
                CompanyImage.Source = DataStructure.CompanyImageTemplate;
                string chars = this.CompanyChars(companyName);

                var companyLabel = new Label
                {
                    Text = chars,
                    FontSize = 16,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                this.Children.Add(CompanyImage, new Point(0, 0));
                // The initials label is added only on iOS and Android; other platforms show the
                // bare template image.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        companyLabel.WidthRequest = 42;
                        companyLabel.HeightRequest = 42;
                        this.Children.Add(companyLabel, new Point(0, 0));

                        break;
                    case Device.Android:
                        companyLabel.WidthRequest = 42;
                        companyLabel.HeightRequest = 42;
                        this.Children.Add(companyLabel, new Point(0, 0));
                        break;
                }

            }
            else
            {
                this.Children.Add(CompanyImage, new Point(0, 0));
            }
        }

        /// <summary>
        /// Swallows parse errors and returns Guid.Empty for null, empty or malformed input.
        /// </summary>
        private Guid ParseCompanyToGuid (string companyGuidStr)
        {
            Guid companyGuid = Guid.Empty;
            if (!string.IsNullOrEmpty(companyGuidStr))
            {
                try
                {
                    companyGuid = Guid.Parse(companyGuidStr);
                }
                catch
                {
                }
            }
            return companyGuid;
        }

        /// <summary>
        /// Takes the first letter of each space-separated word, at most two, upper-cased: "acme
        /// trading co" gives "AT", "acme" gives "A", null or empty gives "?", and a name of only
        /// spaces gives an empty string.
        /// </summary>
        private string CompanyChars(string companyName)
        {
            string CompanyChars = string.Empty;
            string CompanyN = companyName;
            if (string.IsNullOrEmpty(CompanyN))
                return "?";
            IEnumerable<char> l = from s in CompanyN.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                  select s[0];
            int numberToShow = 0;
            foreach (char c in l)
            {
                CompanyChars = CompanyChars + c.ToString();
                numberToShow++;
                if (numberToShow >= 2)
                    break;
            }
            return CompanyChars.ToUpper();

        }
    }
}
