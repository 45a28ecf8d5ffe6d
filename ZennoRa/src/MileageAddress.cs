/*
 * Holds a mileage address as a name, a one-line detail text and some flags, and converts between
 * text formats. FormatDetails stores details with every line break turned into ", ", and
 * GetDetailsWithNewline turns ", " back into the platform's line break. SetValue and ToString read
 * and write a "name;details;home" text, and the string constructor relies on SetValue. When no
 * name is given, the first part of the details serves as the name.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace ZennoRa
{
    public class MileageAddress
    {
        public MileageAddress(string name, string details, bool homeAddress, Guid id, bool pinned = false)
        {
            this.AddressName = name;
            this.AddressDetails = FormatDetails(details);
            this.HomeAddress = homeAddress;
            Pinned = pinned;
            Id = id;
            this.AddressLocation = string.Empty;
            this.AddressReferenceId = string.Empty;
            this.AddressUrl = string.Empty;
        }

        //Create from NAV
        public MileageAddress(string mileageAddress)
        {
            this.SetValue(mileageAddress);
            // The parsed text carries no id, so each call makes a new Guid, and two addresses
            // built from the same text get different ids.
            Id = Guid.NewGuid();
            this.AddressLocation = string.Empty;
            this.AddressReferenceId = string.Empty;
            this.AddressUrl = string.Empty;
        }

        /// <summary>
        /// An address counts as empty only when both name and details are null, empty or
        /// whitespace; location plays no part.
        /// </summary>
        public static bool IsEmpty(MileageAddress address)
        {
            if (string.IsNullOrWhiteSpace(address.AddressDetails) && (string.IsNullOrWhiteSpace(address.AddressName)))
                return true;
            return false;
        }

        public string AddressUrl { get; set; }

        public string AddressLocation { get; set; }

        public string AddressReferenceId { get; set; }

        public string AddressName { get; set; }

        public string AddressDetails { get; set; }

        public bool HomeAddress { get; set; }

        public bool Pinned { get; set; }

        public Guid Id { get; set; }

        public static string FormatDetails(string addressWithNewline)
        {
            // Each "\r\n", "\r" or "\n" becomes ", ". "\r\n" is replaced first so that it yields
            // one separator instead of two, and "Street 1\r\nTown" gives "Street 1, Town".
            return addressWithNewline.Replace("\r\n", ", ").Replace("\r", ", ").Replace("\n", ", ");
        }

        /// <summary>
        /// Two addresses are equal when details and location match exactly; name, home flag and id
        /// are ignored.
        /// </summary>
        public static bool AreEqual(MileageAddress address1, MileageAddress address2)
        {
            if ((address1.AddressDetails == address2.AddressDetails) && (address1.AddressLocation == address2.AddressLocation))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Splits the details on commas and requires the same number of parts, and the loop
        /// compares every part.
        /// </summary>
        public static bool AreEqual2(MileageAddress address1, MileageAddress address2)
        {

            // Location is not compared here, and parts are compared as they are, leading spaces
            // included.
            char[] splitter = new char[] { ',' };
            var addresses1 = address1.AddressDetails.Split(splitter);
            var addresses2 = address2.AddressDetails.Split(splitter);

            if ((addresses1 == null) || (addresses2 == null))
                return false;
            if (addresses1.Count() != addresses2.Count())
                return false;

            var i = 0;
            var c = addresses2.Count();
            while (i < c)
            {
                if (addresses1[i] != addresses2[i])
                    return false;
                ++i;
            }
            return true;
        }

        public void Clear()
        {
            this.AddressDetails = string.Empty;
            this.AddressLocation = string.Empty;
            this.AddressName = string.Empty;
            this.AddressReferenceId = string.Empty;
            this.AddressUrl = string.Empty;
            this.HomeAddress = false;
            this.Id = Guid.Empty;
            this.Pinned = false;
        }

        public void CopyFrom(MileageAddress copyFrom)
        {
            this.AddressDetails = copyFrom.AddressDetails;
            this.AddressLocation = copyFrom.AddressLocation;
            this.AddressName = copyFrom.AddressName;
            // This reads this.AddressDetails, which was copied just above, so the order of these
            // assignments matters.
            this.HomeAddress = copyFrom.HomeAddress && !string.IsNullOrEmpty(AddressDetails); //HomeAdress can not be true if we do not have any detail
            this.AddressReferenceId = copyFrom.AddressReferenceId;
            this.AddressUrl = copyFrom.AddressUrl;
            this.Id = copyFrom.Id;
            this.Pinned = copyFrom.Pinned;
        }

        /// <summary>
        /// Uses the name, or else the first part of the details. If both are empty and
        /// geoLocationFallback is set with a saved location, it uses a bracketed resource message.
        /// Truncation keeps 25 characters and adds "...", so a 30-character name comes back as 28
        /// characters.
        /// </summary>
        public string GetName(bool truncateIfToLong = false, bool geoLocationFallback =false)
        {
            string name = string.Empty;
            if (!string.IsNullOrEmpty(this.AddressName))
            {
                name = this.AddressName;
            }
            else
            {
                name = GetFirstAddressLineFromDetails(this.AddressDetails);
            }

            if (string.IsNullOrEmpty(name) && geoLocationFallback && !string.IsNullOrEmpty(this.AddressLocation))
            {
                 name = "[" + Resx.DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
            }

            if (truncateIfToLong)
            {
                if (name.Length > 25)
                    return name.Substring(0, 25) + "...";
            }
            return name;
        }

        public void SetAddressFromPageField(string addressDetail)
        {
            AddressDetails = FormatDetails(addressDetail);
            // The name is taken from the raw text before its line breaks are replaced, so
            // "Home\nStreet 1" gives the name "Home" and the details "Home, Street 1".
            AddressName = GetFirstAddressLineFromDetails(addressDetail);
        }

        private string GetFirstAddressLineFromDetails(string addressDetail)
        {
            string address_detail = addressDetail;
            // Cuts at the first "\r", otherwise at the first ",", otherwise at the first "\n". If
            // none is found, or the cut would fall at position 0, the whole text is returned;
            // "Main St 1, Town" gives "Main St 1".
            int counter = address_detail.IndexOf("\r");
            if (counter < 0) counter = address_detail.IndexOf(",");
            if (counter < 0) counter = address_detail.IndexOf("\n");
            if (counter <= 0)
            {
                return address_detail;
            }
            else
            {
                return address_detail.Substring(0, counter);
            }
            
        }

        public string GetDetailsWithNewline()
        {
            // Device.OnPlatform picks "\r" for iOS, "\n" for Android and "\r" for the third
            // platform. Any ", " that was in the original text also turns into a line break.
            return this.AddressDetails.Replace(", ", Device.OnPlatform<string>("\r", "\n", "\r"));
        }

        /// <summary>
        /// Splits on ';' and assigns by position: name, then details, then home flag. Parts past
        /// the third are ignored, and missing parts leave their property untouched. "Office;Street
        /// 1\nTown;True" gives the name "Office", the details "Street 1, Town" and HomeAddress
        /// true.
        /// </summary>
        public void SetValue(string formatValue)
        {
            char[] splitter = new char[] { ';' };
            var fields = formatValue.Split(splitter);
            int i = 0;
            foreach (var field in fields)
            {
                int c = i++;
                switch (c)
                {
                    case 0:
                        AddressName = field;
                        break;
                    case 1:
                        AddressDetails = MileageAddress.FormatDetails(field);
                        if ((string.IsNullOrEmpty(AddressName) && (!string.IsNullOrEmpty(field))))
                        {
                            // The details are already formatted at this point, so no "\r" or "\n"
                            // remains and the cut falls at the first comma.
                            int counter = AddressDetails.IndexOf("\r");
                            if (counter < 0) counter = AddressDetails.IndexOf(",");
                            if (counter < 0) counter = AddressDetails.IndexOf("\n");
                            if (counter > 0)
                            {
                                AddressName = AddressDetails.Substring(0, counter);
                            }
                            else
                            {
                                AddressName = AddressDetails;
                            }
                        }
                        break;
                    case 2:
                        try
                        {
                            // Convert.ToBoolean accepts "True" or "False" in any case. Empty text,
                            // or text that fails to parse, gives false.
                            this.HomeAddress = (!string.IsNullOrEmpty(field)) ? Convert.ToBoolean(field) : false;
                        }
                        catch (Exception)
                        {
                            this.HomeAddress = false;
                        }
                        break;
                }
            }
        }

        public override string ToString()
        {
            // Writes the same three parts that SetValue reads. A round trip keeps the name,
            // details and home flag, but not the id, location, reference id, URL or pin.
            return AddressName + ";" + AddressDetails + ";" + HomeAddress.ToString();
        }
    }
}
