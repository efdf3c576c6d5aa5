// Stand-in for the Brarovo front's API: the dialogs that the front shows for a plugin, and the
// chooser over any items with a text selector.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.UI
{
    public interface IReceiptPrinter
    {
    }

    public interface IViewManager
    {
        /// <summary>Returns the index of the chosen variant, or -1 when nothing was chosen.</summary>
        int ShowChooserPopup(string title, IList<string> variants, int selectedIndex = -1);

        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);

        DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate);

        void ShowOkPopup(string title, string message);

        bool ShowYesNoPopup(string title, string message);

        void ShowErrorPopup(string message);

        void ChangeProgressBarMessage(string message);
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>Returns the chosen item, or the default when nothing was chosen.</summary>
        public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IList<T> items, Func<T, string> textSelector)
        {
            var index = viewManager.ShowChooserPopup(title, items.Select(textSelector).ToList());
            return index >= 0 && index < items.Count ? items[index] : default(T);
        }
    }
}
