/*
 * A button that, once Menu is set, opens that menu on mouse-down instead of acting as a plain
 * button, and paints a small down-pointing triangle near its right edge as a cue.
 */
namespace CtEumAgent
{
    using System.Windows.Forms;

    public class DropdownButton : Button
    {
        public ContextMenuStrip Menu { get; set; }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // base.OnMouseDown is not called, so the normal pressed handling of the button is
            // replaced by showing the menu from the button's top-left corner, opening upward.
            if (Menu != null)
                Menu.Show(this, new System.Drawing.Point(0, 0), ToolStripDropDownDirection.AboveRight);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            if (Menu != null)
            {
                // The triangle is 7 px wide and 4 px tall, starting 14 px from the right edge. For
                // a 171x42 button its corners are (157,20), (164,20) and (160,24).
                int arrow_x = this.ClientRectangle.Width - 14;
                int arrow_y = this.ClientRectangle.Height / 2 - 1;

                System.Drawing.Brush arrow_brush;

                // A disabled button gets the grey shadow brush, so the arrow looks disabled too.
                if (this.Enabled) arrow_brush = System.Drawing.SystemBrushes.ControlText;
                else arrow_brush = System.Drawing.SystemBrushes.ButtonShadow;
                System.Drawing.Point[] arrows = new System.Drawing.Point[3];
                arrows[0] = new System.Drawing.Point(arrow_x, arrow_y);
                arrows[1] = new System.Drawing.Point(arrow_x + 7, arrow_y);
                arrows[2] = new System.Drawing.Point(arrow_x + 3, arrow_y + 4);

                pevent.Graphics.FillPolygon(arrow_brush, arrows);
            }
        }
    }
}
