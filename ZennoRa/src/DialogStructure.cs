/*
 * Shows Xamarin.Forms alert dialogs on a given page. One helper has only a cancel button and
 * completes when the dialog closes; the other has accept and cancel buttons and returns the user's
 * choice as a bool. Both branches of each helper make the same page call.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    static class DialogStructure
    {
        public async static Task DisplayAlert(Page view, string title, string message, string cancel)
        {
            if (Device.RuntimePlatform == "Android")
            {
                await view.DisplayAlert(title, message, cancel);
            }
            else
            {
                await view.DisplayAlert(title, message, cancel);
            }
        }
        

        public async static Task<bool> DisplayAlert(Page view, string title, string message, string accept, string cancel)
        {
            
            if (Device.RuntimePlatform == "Android")
            {
                return await view.DisplayAlert(title, message, accept, cancel);
            }
            else
            {
                  return  await view.DisplayAlert(title, message, accept, cancel);
            }
        }
    }
}
