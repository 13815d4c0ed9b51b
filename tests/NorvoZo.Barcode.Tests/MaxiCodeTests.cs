/*
 * Checks the engine's MaxiCode output in two ways. It maps each drawn hexagon back to a cell of
 * the 33 × 30 module grid and compares that grid with zint's reference symbol. It also paints the
 * hexagons and finder rings into a picture that ZXing's MaxiCode reader must decode to the
 * original text.
 */
using System;
using System.Linq;
using NorvoZo.Barcode;
using Xunit;
using ZXing.Maxicode;

namespace NorvoZo.Barcode.Tests
{
    public class MaxiCodeTests
    {
        /// <summary>
        /// Circumradius of a hexagon one unit wide across its flats (√3 · r = 1). Row centres are
        /// 1.5 · r apart, and the first lies at y = r.
        /// </summary>
        private static readonly double Radius = 1 / Math.Sqrt(3);

        /// <summary>The grid of dark hexagons, found from the centre of each polygon.</summary>
        private static bool[][] Grid(ZenviRoCore core)
        {
            bool[][] grid = Enumerable.Range(0, 33).Select(_ => new bool[30]).ToArray();
            foreach (FimDataLineContainer hexagon in core.m_rcCheckSum.m_arlLinesArcsFIM)
            {
                Assert.Equal(6, hexagon.arrPoints.Length);
                double x = hexagon.arrPoints.Average(p => p.X), y = hexagon.arrPoints.Average(p => p.Y);
                // Example: a centre at y = r + 2 · 1.5 · r gives row 2.
                int row = (int)Math.Round((y - Radius) / (1.5 * Radius));
                // Odd rows sit half a module to the right. Row 0 with x = 2.5 gives column 2, and
                // so does row 1 with x = 3.0.
                grid[row][(int)Math.Floor(x - 0.5 * (row % 2))] = true;
            }
            return grid;
        }

        [Theory]
        [InlineData("HELLO WORLD")]
        [InlineData("123456789012 ABC")]
        public void SymbolMatchesZint(string text)
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.MaxiCode, text);
            // zint is asked for a MaxiCode in mode 4, and its dump is cut to the 30 columns of the
            // grid.
            bool[][] reference = Symbols.Zint("-b 57 --mode=4 -d \"" + text + "\"", 30);
            Assert.Equal(Symbols.Text(reference), Symbols.Text(Grid(core)));
        }

        [Fact]
        public void DrawnSymbolReadsBack()
        {
            const string text = "MAXICODE Test 2026";
            ZenviRoCore core = Symbols.Encode(BarcodeType.MaxiCode, text);
            BarcodeResult result = core.m_rcCheckSum;

            // Each pixel whose centre lies in a dark hexagon or on a finder ring is dark.
            const int scale = 10;
            // Ten pixels per unit, with no quiet zone added around the symbol.
            int width = result.ucMaxBarsWidth * scale, height = result.ucMaxBarsHeight * scale;
            byte[] pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
            for (int py = 0; py < height; py++)
                for (int px = 0; px < width; px++)
                {
                    // Each pixel is sampled at its centre.
                    double x = (px + 0.5) / scale, y = (py + 0.5) / scale;
                    bool dark = result.m_arlLinesArcsFIM.Any(h => Inside(h.arrPoints, x, y)) ||
                        result.m_arlFIMData.Any(r =>
                        {
                            double distance = Math.Sqrt(Math.Pow(x - r.dRect.X - r.dRect.Width / 2, 2) + Math.Pow(y - r.dRect.Y - r.dRect.Height / 2, 2));
                            // A pixel is on a ring when its distance from the ring's centre is
                            // within half the stroke width of the ring's radius.
                            return Math.Abs(distance - r.dRect.Width / 2) <= r.iWidth / 2.0;
                        });
                    if (dark)
                        pixels[py * width + px] = 0;
                }

            Assert.Equal(text, Symbols.Read(pixels, width, height, new MaxiCodeReader()));
        }

        private static bool Inside(DoublePoint[] polygon, double x, double y)
        {
            // Quick reject: vertices 0 and 3 are taken as the top and bottom points, so the
            // hexagon fits half a unit either side of vertex 0's x and Radius either side of their
            // midpoint.
            if (Math.Abs(x - polygon[0].X) > 0.5 || Math.Abs(y - (polygon[0].Y + polygon[3].Y) / 2) > Radius)
                return false;
            for (int i = 0; i < polygon.Length; i++)
            {
                DoublePoint a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                // For an inside point, every edge's cross product must be non-negative with the
                // vertices in their drawn order; a point on an edge counts as inside.
                if ((b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X) < 0)
                    return false;
            }
            return true;
        }
    }
}
