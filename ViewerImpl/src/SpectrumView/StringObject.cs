/*
 * Draws one text centred both ways in a rectangle, in the colour of the pen handed to the base
 * class. Both constructors build that pen from the static color as it is at construction time, so
 * changing color affects only later instances. Drawing with an explicit font and rectangle stores
 * the rectangle, and Contains then tests points against it.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using BasicLib.Graphic;
using Utils;

namespace ViewerImpl.SpectrumView
{
    public class StringObject : GraphicObject
    {
        public StringObject(string text, ushort key) : base(new Pen(color))
        {
            Text = text;
            Key = key;
        }

        public StringObject(char character)
            : base(new Pen(color))
        {
            Text = character.ToString(CultureInfo.InvariantCulture);
        }

        public string Text { get; set; }
        public ushort Key { get; set; }

        public virtual void Draw(IGraphics g)
        {
            Draw(g, Font, Location);
        }

        protected RectangleF Location { get; set; }
        protected Font Font { get; set; }

        public void Draw(IGraphics g, Font font, RectangleF location)
        {
            this.Location = location;
            g.DrawString(
                Text, 
                font, 
                new SolidBrush(Pen.Color), 
                location, 
                centerFormat
                );
        }

        /// <summary>
        /// Location is an empty rectangle until Draw has run, so this returns false before the
        /// first draw.
        /// </summary>
        public virtual bool Contains(Point pt)
        {
            return Location.Contains(pt);
        }

        readonly StringFormat centerFormat = new StringFormat()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        public static Color color = Color.Black;
    }
}
