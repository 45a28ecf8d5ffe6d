using Xamarin.Forms;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace ZennoRa
{
    /// <summary>
    /// Looks up translated strings in the DalrodexResources resource set, using the device culture.
    /// </summary>
    public class Localize
    {
        /// <summary>
        /// The culture is read once, when the type is first used. Later changes to the device
        /// language are not picked up until the app restarts.
        /// </summary>
        static readonly CultureInfo ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();

        /// <summary>
        /// The comment parameter is never used. A missing key returns null.
        /// </summary>
        public static string GetString(string key, string comment)
        {
            var resourceManager = new ResourceManager("ZennoRa.DalrodexResources", typeof(Localize).GetTypeInfo().Assembly);
            return resourceManager.GetString(key, ci);
        }
    }
}
