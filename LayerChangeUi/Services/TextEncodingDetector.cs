/*
 * Tells UTF-16LE from UTF-8 at the head of a byte stream: accoreconsole.exe writes UTF-16LE when
 * its output is redirected, so a byte order mark or zero high bytes in ASCII text mean UTF-16LE;
 * anything else is read as UTF-8.
 */
using System.Text;

namespace LayerChangeUi.Services;

public static class TextEncodingDetector
{
    /// <summary>先頭のバイト列から UTF-16LE か UTF-8 かを判定する。</summary>
    public static Encoding DetectConsoleEncoding(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE) return Encoding.Unicode;
        int oddZeros = 0, evenZeros = 0;
        for (var i = 0; i < head.Length; i++)
        {
            if (head[i] != 0) continue;
            if (i % 2 == 1) oddZeros++;
            else evenZeros++;
        }
        // ASCII 文字の上位バイト（奇数番目の 0）が目立てば UTF-16LE
        return oddZeros > evenZeros && oddZeros * 4 >= head.Length / 2 ? Encoding.Unicode : new UTF8Encoding(false);
    }
}
