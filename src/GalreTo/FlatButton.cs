/*
 * Borderless flat button with a bold 12 pt font and a faint white hover highlight; it is left out
 * of tab navigation.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalreTo
{
    sealed class FlatButton : Button
    {
        public FlatButton(string text, Color back, Color fore)
        {
            Text = text;
            BackColor = back;
            ForeColor = fore;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            // The hover colour is 40/255 alpha white, which lightens whatever back colour was
            // passed in.
            FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 255, 255, 255);
            Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            Cursor = Cursors.Hand;
            TabStop = false;
        }
    }
}
