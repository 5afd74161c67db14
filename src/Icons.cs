/*
 * Draws black-and-white pictograms by name into a square whose left, top and size come from a
 * rectangle, with every coordinate a fraction of that size so each icon scales freely. Draw picks
 * the shape through a switch on the exact, case-sensitive name, and a name without a case draws
 * nothing. Two pens are shared by all shapes: a black outline pen and a white pen that carves
 * grooves into filled areas. Shapes drawn at an angle save the Graphics state, move the origin to
 * the centre, rotate, and restore the state afterwards, so the caller's transform is unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NiimbotBt
{
    /// <summary>
    /// Piktogramme für freie Etiketten, als GDI‑Vektorzeichnung in der Zielgröße.
    /// Unbekannte Namen zeichnen nichts.
    /// </summary>
    internal static class Icons
    {
        public static void Draw(Graphics g, string name, Rectangle r)
        {
            // Only the width is read, so the icon fills an s×s square from the top-left corner and
            // the rectangle's height plays no part.
            float s = r.Width, x = r.X, y = r.Y;
            float cx = x + s / 2, cy = y + s / 2;
            // The outline grows with the icon but never drops below 5 px: s = 100 gives 7.5 px,
            // and s = 40 gives 0.075·40 = 3, which is raised to 5.
            float th = Math.Max(5f, s * 0.075f);       // Konturstärke
            // The white pen, at least 2.5 px wide, draws the light lines inside black fills, such
            // as the spool grooves and the screw thread.
            using (Pen ink = new Pen(Color.Black, th))
            using (Pen cut = new Pen(Color.White, Math.Max(2.5f, s * 0.03f)))
            {
                // Round joins and caps keep thick strokes from ending in sharp points at polygon
                // corners and line ends.
                ink.LineJoin = LineJoin.Round; ink.StartCap = LineCap.Round; ink.EndCap = LineCap.Round;
                switch (name)
                {
                    case "spule":   // Garnrolle: Scheiben, Achse, Garn
                        // The spool is built by layering. A full black disc of radius 0.5·s comes
                        // first, and later fills paint over it.
                        Circle(g, Brushes.Black, cx, cy, s * 0.5f);
                        float[] rings = { 0.42f, 0.35f };
                        // Two white rings at 0.42·s and 0.35·s cut the thread windings into the
                        // black disc.
                        foreach (float rr in rings)
                            g.DrawEllipse(cut, cx - s * rr, cy - s * rr, 2 * s * rr, 2 * s * rr);
                        // The white, black and white discs shrink in turn, so the spool shows a
                        // light flange, a dark axle and a hole. Changing their order would hide
                        // the smaller ones.
                        Circle(g, Brushes.White, cx, cy, s * 0.24f);
                        Circle(g, Brushes.Black, cx, cy, s * 0.17f);
                        Circle(g, Brushes.White, cx, cy, s * 0.085f);
                        break;
                    case "box":     // Schachtel mit Innenkanten
                        // The corners are the top, upper-left, front centre, upper-right,
                        // lower-left, bottom and lower-right of an isometric box. The outline uses
                        // the six outer points, and the inner edges meet at the centre point v.
                        PointF t = P(cx, y + s * 0.10f), u = P(x + s * 0.08f, y + s * 0.30f),
                               v = P(cx, y + s * 0.50f), w = P(x + s * 0.92f, y + s * 0.30f),
                               bl = P(x + s * 0.08f, y + s * 0.72f), m = P(cx, y + s * 0.92f),
                               br = P(x + s * 0.92f, y + s * 0.72f);
                        g.DrawPolygon(ink, new[] { t, w, br, m, bl, u });
                        g.DrawLines(ink, new[] { u, v, w });
                        g.DrawLine(ink, v, m);
                        // A single diagonal across the top face stands for the lid seam or tape.
                        g.DrawLine(ink, P(x + s * 0.29f, y + s * 0.20f), P(x + s * 0.71f, y + s * 0.40f));
                        break;
                    case "schraube":    // Schraube: Kopf, Schaft mit Gewinde, Spitze
                        // The saved state must be restored before the break. Otherwise the
                        // translation and rotation would stay on g and shift everything the caller
                        // draws later.
                        GraphicsState st = g.Save();
                        g.TranslateTransform(cx, cy);
                        // A negative angle tilts the screw 35° counter-clockwise around the icon
                        // centre, which is now the origin.
                        g.RotateTransform(-35f);
                        float hw = s * 0.26f;
                        // The head is 0.52·s wide and 0.16·s tall, and its top lies 0.34·s above
                        // the centre.
                        g.FillRectangle(Brushes.Black, -hw, -s * 0.30f - s * 0.04f, 2 * hw, s * 0.16f);
                        g.FillRectangle(Brushes.Black, -s * 0.10f, -s * 0.18f, s * 0.20f, s * 0.58f);
                        for (int i = 0; i < 6; i++)
                        {
                            g.DrawLine(cut, -s * 0.10f, -s * 0.10f + i * s * 0.085f, s * 0.10f, -s * 0.06f + i * s * 0.085f);
                        }
                        // A triangle from the shaft's lower corners to a point 0.12·s further down
                        // forms the tip.
                        g.FillPolygon(Brushes.Black,
                            new[] { P(-s * 0.10f, s * 0.40f), P(s * 0.10f, s * 0.40f), P(0, s * 0.52f) });
                        g.Restore(st);
                        break;
                    case "werkzeug":    // Schraubenschlüssel: Maul oben, Griff mit Loch
                        GraphicsState wst = g.Save();
                        g.TranslateTransform(cx, cy);
                        g.RotateTransform(45f);
                        g.FillRectangle(Brushes.Black, -s * 0.08f, -s * 0.25f, s * 0.16f, s * 0.68f);
                        Circle(g, Brushes.Black, 0, -s * 0.32f, s * 0.20f);
                        // A white rectangle from above the top circle down into it opens the
                        // wrench jaw. It must follow the circle fill so that it cuts into it.
                        g.FillRectangle(Brushes.White, -s * 0.075f, -s * 0.56f, s * 0.15f, s * 0.24f);
                        // A black disc with a smaller white disc on the far end of the handle
                        // forms the hanging hole.
                        Circle(g, Brushes.Black, 0, s * 0.43f, s * 0.11f);
                        Circle(g, Brushes.White, 0, s * 0.43f, s * 0.045f);
                        g.Restore(wst);
                        break;
                    case "elektronik":  // Chip mit Anschlussbeinen
                        // The chip body spans 24 % to 76 % of the icon on both axes.
                        float lo = s * 0.24f, hi = s * 0.76f;
                        // The coordinates are truncated to int for the rounded-rectangle helper,
                        // so at small sizes the body may sit up to a pixel off the float pins.
                        using (GraphicsPath cp = LabelRenderer.RoundRect((int)(x + lo), (int)(y + lo),
                            (int)(hi - lo), (int)(hi - lo), (int)(s * 0.06f)))
                            g.FillPath(Brushes.Black, cp);
                        // A small white dot in the top-left corner of the body marks pin one.
                        Circle(g, Brushes.White, x + lo + s * 0.10f, y + lo + s * 0.10f, s * 0.04f);
                        using (Pen pin = new Pen(Color.Black, s * 0.06f))
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                // Three pins per side sit at one, two and three quarters of the
                                // body width. For s = 100, lo = 24 and hi = 76 give offsets 37, 50
                                // and 63.
                                float o = lo + (hi - lo) * (i + 1) / 4;
                                g.DrawLine(pin, x + o, y + s * 0.06f, x + o, y + lo);     // oben
                                g.DrawLine(pin, x + o, y + hi, x + o, y + s * 0.94f);     // unten
                                g.DrawLine(pin, x + s * 0.06f, y + o, x + lo, y + o);     // links
                                g.DrawLine(pin, x + hi, y + o, x + s * 0.94f, y + o);     // rechts
                            }
                        }
                        break;
                    case "kabel":   // Stecker: Gehäuse, Kontakte, Hals, Leitung
                        // The plug housing is a rounded rectangle in the upper middle. The two
                        // thin rectangles above it are the contacts, and the small one below is
                        // the neck.
                        using (GraphicsPath kp = LabelRenderer.RoundRect((int)(x + s * 0.30f), (int)(y + s * 0.22f),
                            (int)(s * 0.40f), (int)(s * 0.34f), (int)(s * 0.07f)))
                            g.FillPath(Brushes.Black, kp);
                        g.FillRectangle(Brushes.Black, x + s * 0.37f, y + s * 0.04f, s * 0.07f, s * 0.20f);
                        g.FillRectangle(Brushes.Black, x + s * 0.56f, y + s * 0.04f, s * 0.07f, s * 0.20f);
                        g.FillRectangle(Brushes.Black, x + s * 0.44f, y + s * 0.54f, s * 0.12f, s * 0.10f);
                        // The Bezier runs from the neck's centre bottom and curves down and to the
                        // left, ending near the lower-left corner as the cable.
                        g.DrawBezier(ink, cx, y + s * 0.62f, cx, y + s * 0.95f, x + s * 0.15f, y + s * 0.70f, x + s * 0.12f, y + s * 0.95f);
                        break;
                    case "dokument":    // Seite mit Eselsohr und Textzeilen
                        // The page spans 20 % to 80 % of the width. The fold is a 0.20·s square
                        // cut off the top-right corner.
                        float dl = x + s * 0.20f, dr = x + s * 0.80f, dt = y + s * 0.06f, db = y + s * 0.94f, fold = s * 0.20f;
                        g.DrawPolygon(ink, new[] { P(dl, dt), P(dr - fold, dt), P(dr, dt + fold), P(dr, db), P(dl, db) });
                        // The inner fold line turns at the corner of that cut-off square and draws
                        // the bent-over flap.
                        g.DrawLines(ink, new[] { P(dr - fold, dt), P(dr - fold, dt + fold), P(dr, dt + fold) });
                        // Three text lines at 45 %, 60 % and 75 % of the height are inset 0.13·s
                        // from each page edge.
                        for (int i = 0; i < 3; i++)
                            g.DrawLine(ink, dl + s * 0.13f, y + s * (0.45f + i * 0.15f), dr - s * 0.13f, y + s * (0.45f + i * 0.15f));
                        break;
                    case "warnung":     // Warndreieck mit Ausrufezeichen
                        using (GraphicsPath wp = new GraphicsPath())
                        {
                            wp.AddPolygon(new[] { P(cx, y + s * 0.06f), P(x + s * 0.97f, y + s * 0.90f), P(x + s * 0.03f, y + s * 0.90f) });
                            using (Pen outer = new Pen(Color.Black, th * 1.2f) { LineJoin = LineJoin.Round })
                            {
                                // Filling and then stroking the same triangle with a round-joined
                                // pen 1.2 times the outline width gives the filled sign rounded,
                                // slightly enlarged corners.
                                g.FillPath(Brushes.Black, wp);
                                g.DrawPath(outer, wp);
                            }
                        }
                        // The white bar and the dot below it form the exclamation mark inside the
                        // black triangle.
                        g.FillRectangle(Brushes.White, cx - s * 0.05f, y + s * 0.34f, s * 0.10f, s * 0.30f);
                        Circle(g, Brushes.White, cx, y + s * 0.76f, s * 0.06f);
                        break;
                    case "haus":
                        // The roof is an open chevron whose eaves reach past the walls, which rise
                        // from 40 % of the height up to the bottom.
                        g.DrawLines(ink, new[] { P(x + s * 0.06f, y + s * 0.50f), P(cx, y + s * 0.10f), P(x + s * 0.94f, y + s * 0.50f) });
                        g.DrawLines(ink, new[] { P(x + s * 0.20f, y + s * 0.40f), P(x + s * 0.20f, y + s * 0.92f),
                                                 P(x + s * 0.80f, y + s * 0.92f), P(x + s * 0.80f, y + s * 0.40f) });
                        g.FillRectangle(Brushes.Black, cx - s * 0.10f, y + s * 0.62f, s * 0.20f, s * 0.30f);
                        break;
                }
            }
        }

        private static PointF P(float x, float y) { return new PointF(x, y); }
        /// <summary>
        /// Turns a centre and radius into the bounding box that FillEllipse expects.
        /// </summary>
        private static void Circle(Graphics g, Brush b, float cx, float cy, float r)
        { g.FillEllipse(b, cx - r, cy - r, 2 * r, 2 * r); }
    }
}
