// Stand-in for the iOS head's calendar renderer: the native calendar starts its week on the day
// chosen in the app's calendar settings (the Android head has no such setting).
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace QuabeRia.Phone
{
    public static class CalendarRenderer
    {
        /// <summary>Sets the first weekday of each calendar on a page about to be shown.</summary>
        public static void Apply(Page page)
        {
            if (Device.RuntimePlatform != Device.iOS)
                return;
            foreach (RadCalendar calendar in Descendants(page).OfType<RadCalendar>())
                calendar.FirstDayOfWeek = (DayOfWeek)SettingsApp.Settings.FirstWeekDay;
        }

        private static IEnumerable<Element> Descendants(Element element)
        {
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (Element below in Descendants(child))
                    yield return below;
            }
        }
    }
}
