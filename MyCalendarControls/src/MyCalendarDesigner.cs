/*
 * At design time, shows a plain bordered input sized from the control's Width and Height instead
 * of the real control and its script.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.Design;

namespace MyCalendar.Controls
{
    public class MyCalendarDesigner: ControlDesigner
    {
        public override string GetDesignTimeHtml()
        {
            MyCalendar cal = (MyCalendar)Component;
            return string.Format("<input type='text' width='{0}' height='{1}' style='border:1pt solid black;'/>",
                                cal.Width, cal.Height);
        }
    }
}
