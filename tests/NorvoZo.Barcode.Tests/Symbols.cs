using System;
using System.Diagnostics;
using System.Linq;
using NorvoZo.Barcode;
using ZXing;
using ZXing.Common;

namespace NorvoZo.Barcode.Tests
{
    /// <summary>
    /// Turns what the engine produced back into module rows and pictures that ZXing.Net reads,
    /// and asks Debian's zint for reference symbols.
    /// </summary>
    internal static class Symbols
    {
        internal static ZenviRoCore Encode(BarcodeType type, string text)
        {
            ZenviRoCore core = new ZenviRoCore();
            core.setBarcodeType(type);
            core.setBarcodeType(text);
            return core;
        }

        /// <summary>The module rows of a stacked code, one per row of the symbol.</summary>
        internal static bool[][] Rows(ZenviRoCore core, int rowHeight)
        {
            BarcodeResult result = core.m_rcCheckSum;
            bool[][] rows = new bool[result.ucMaxBarsHeight / rowHeight][];
            for (int y = 0; y < rows.Length; y++)
                rows[y] = new bool[result.ucMaxBarsWidth];
            foreach (BarInfo bar in result.m_arlCodeBarsWidth)
                for (int x = bar.wX; x < bar.wX + bar.wWidth; x++)
                    rows[bar.wY / rowHeight][x] = true;
            return rows;
        }

        /// <summary>
        /// The bars drawn into a grey picture, scale pixels a module, with a quiet zone of ten
        /// modules; linear bars are drawn at their height units.
        /// </summary>
        internal static string Decode(ZenviRoCore core, int rowHeight, Reader reader, bool gs1 = false)
        {
            const int scale = 3, margin = 10;
            bool[][] rows = Rows(core, rowHeight);
            int width = (rows[0].Length + 2 * margin) * scale, height = (rows.Length * rowHeight + 2 * margin) * scale;
            byte[] pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
            for (int y = 0; y < rows.Length * rowHeight * scale; y++)
                for (int x = 0; x < rows[0].Length * scale; x++)
                    if (rows[y / scale / rowHeight][x / scale])
                        pixels[(y + margin * scale) * width + x + margin * scale] = 0;
            return Read(pixels, width, height, reader, gs1);
        }

        internal static string Read(byte[] pixels, int width, int height, Reader reader, bool gs1 = false)
        {
            var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8);
            Result result = reader.decode(new BinaryBitmap(new HybridBinarizer(source)),
                new System.Collections.Generic.Dictionary<DecodeHintType, object> { { DecodeHintType.PURE_BARCODE, true }, { DecodeHintType.TRY_HARDER, true }, { DecodeHintType.ASSUME_GS1, gs1 } });
            return result?.Text;
        }

        /// <summary>The module rows that zint prints for a symbol, cut to the given width.</summary>
        internal static bool[][] Zint(string arguments, int width)
        {
            var start = new ProcessStartInfo("zint", arguments + " --dump") { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => string.Concat(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => Convert.ToString(Convert.ToInt32(b, 16), 2).PadLeft(8, '0')))
                        .Take(width).Select(ch => ch == '1').ToArray())
                    .ToArray();
            }
        }

        internal static string Text(bool[][] rows)
        {
            return string.Join("\n", rows.Select(r => string.Concat(r.Select(b => b ? '1' : '0'))));
        }
    }
}
