/*
 * Renders a text box followed by a button whose inline onclick script defines and then calls a
 * function. That function opens an absolutely positioned iframe beside the button, loading a
 * calendar page with the control's UniqueID as the query string. Text, ButtonText and ButtonStyle
 * are kept in view state, so they survive postbacks, and each reads back as an empty string when
 * unset.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MyCalendar.Controls
{
    [ToolboxData("<{0}:MyCalendar runat=server></{0}:MyCalendar>")]
    [Designer(typeof(MyCalendarDesigner))]
    [DefaultProperty("Text")]
    public class MyCalendar:TextBox
    {
        /// <summary>
        /// Overrides TextBox's own storage with the "Text" view-state key, so a missing entry
        /// yields String.Empty rather than null.
        /// </summary>
        public override string Text
        {
            get
            {
                object o = this.ViewState["Text"];
                if (o != null)
                    return (String)o;
                else
                    return String.Empty;
            }
            set
            {
                this.ViewState["Text"] = value;
            }
        }
        public string ButtonText
        {
            get
            {
                object o = this.ViewState["ButtonText"];
                if (o != null)
                    return (String)o;
                else
                    return String.Empty;
            }
            set
            {
                this.ViewState["ButtonText"] = value;
            }
        }
        public string ButtonStyle
        {
            get
            {
                String s = (String)ViewState["ButtonStyle"];
                return ((s == null) ? String.Empty : s);
            }

            set
            {
                this.ViewState["ButtonStyle"] = value;
            }
        }
 
        /// <summary>
        /// Resolves the app-relative path against the application root, so the iframe URL is
        /// correct from pages in any folder.
        /// </summary>
        private string CalendarPath
        {
            get
            {
                return ResolveUrl("~/Common/calendar.htm");
            }
        }


        protected override void Render(HtmlTextWriter writer)
        {
            
            // The whole script becomes the button's onclick attribute, so every click redefines
            // showCalendarIframe and then calls it.
            StringBuilder buttonOnClickBuilder = new StringBuilder();
            buttonOnClickBuilder.Append("function showCalendarIframe(btn){");
            // The iframe id is derived from UniqueID, so a repeat click removes this control's
            // earlier iframe instead of stacking another, and separate instances don't clash.
            buttonOnClickBuilder.AppendFormat("var oldIfrm = document.getElementById('{0}_Calendar');",
                                             this.UniqueID);
            buttonOnClickBuilder.Append("if (oldIfrm){");
            buttonOnClickBuilder.Append("document.body.removeChild(oldIfrm);");
            buttonOnClickBuilder.Append("}");

            // Adds offsetLeft/offsetTop up the offsetParent chain to get the button's page
            // position. For example, a button at 10 inside a parent at 100 gives 110.
            buttonOnClickBuilder.Append("var target = btn;");
            buttonOnClickBuilder.Append("var posLeft = target.offsetLeft;");
            buttonOnClickBuilder.Append("var posTop = target.offsetTop;");
            buttonOnClickBuilder.Append("var target = target.offsetParent;");
            buttonOnClickBuilder.Append("while (target) {");
            buttonOnClickBuilder.Append("posLeft += target.offsetLeft;");
            buttonOnClickBuilder.Append("posTop += target.offsetTop;");
            buttonOnClickBuilder.Append("target = target.offsetParent;");
            buttonOnClickBuilder.Append("}");

            buttonOnClickBuilder.Append("var ifrm = document.createElement('iframe');");
            buttonOnClickBuilder.AppendFormat("ifrm.setAttribute('id', '{0}_Calendar');",
                                             this.UniqueID);

            buttonOnClickBuilder.Append("ifrm.style.position = 'absolute';");
            buttonOnClickBuilder.Append("ifrm.style.top = posTop + 'px';");
            // Shifts the iframe right by the button's inline style width. When no inline width is
            // set, parseInt gives NaN and the || 0 keeps it at the button's left edge.
            buttonOnClickBuilder.Append("ifrm.style.left = (posLeft + (parseInt(btn.style.width) || 0)) + 'px';");
            buttonOnClickBuilder.Append("ifrm.style.border = 0;");
            buttonOnClickBuilder.Append("ifrm.style.width = '274px';");
            buttonOnClickBuilder.Append("ifrm.style.height = '235px';");
            buttonOnClickBuilder.Append("ifrm.style.borderWidth = '1px';");
            buttonOnClickBuilder.Append("ifrm.style.borderStyle = 'solid';");
            buttonOnClickBuilder.Append("ifrm.style.borderColor = '#000';");
            buttonOnClickBuilder.Append("ifrm.frameborder = 0;");
            buttonOnClickBuilder.Append("ifrm.scrolling = 'no';");
            // The control's UniqueID is the only data passed to the calendar page.
            buttonOnClickBuilder.AppendFormat("ifrm.src = '{0}?{1}';", CalendarPath, this.UniqueID);
            buttonOnClickBuilder.Append("document.body.appendChild(ifrm);");
            buttonOnClickBuilder.Append("}");
            
            // Passes this, which inside the onclick attribute is the clicked button element.
            buttonOnClickBuilder.Append("showCalendarIframe(this);");
            // The text box is written first, so the button span follows it in the markup.
            base.Render(writer);
            //Render Button.
            const string buttonString =
                "<span><input type=\"button\" id=\"{0}\" value=\"{1}\" onclick=\"{2}\" style=\"{3}\" /></span>";
            // The script uses only single quotes, so it fits inside the double-quoted onclick
            // attribute.
            string strBtn = string.Format(buttonString,
                                            "Button" + this.UniqueID,
                                            this.ButtonText,
                                            buttonOnClickBuilder.ToString(),
                                            this.ButtonStyle);
            writer.Write(strBtn);
        }



    }
}
