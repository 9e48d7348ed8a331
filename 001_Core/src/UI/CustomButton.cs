/*
 * Makes a button that never takes focus and never draws focus cues.
 */
using System.Windows.Forms;

namespace Core.UI
{
    public class CustomButton : Button
    {
        public CustomButton()
        {
            SetStyle(ControlStyles.Selectable, false);
        }

        protected override bool ShowFocusCues
        {
            get { return false; }
        }
    }
}
