/*
 * Checks that Cmd.DecodeConsole turns raw console bytes into text for UTF-8 with a byte-order
 * mark, plain UTF-8, bytes that are not valid UTF-8 (via a GBK fallback) and empty input.
 */
using System.Text;
using Microsoft.Win32;
using TalroVia.Core;
using Xunit;

namespace TalroVia.Tests
{
    public class CoreTests
    {
        [Fact]
        public void DecodeConsole_TakesUtf8AndFallsBackToGbk()
        {
            byte[] bom = { 0xEF, 0xBB, 0xBF, 0xE6, 0x88, 0x90, 0xE5, 0x8A, 0x9F };
            // The expected text has no leading mark character, so the byte-order mark must be
            // dropped.
            Assert.Equal("成功", Cmd.DecodeConsole(bom));
            Assert.Equal("[SC] 成功", Cmd.DecodeConsole(Encoding.UTF8.GetBytes("[SC] 成功")));
            // 中文控制台按 GBK 输出“拒绝访问。”，这些字节不是合法 UTF-8
            byte[] gbk = { 0xBE, 0xDC, 0xBE, 0xF8, 0xB7, 0xC3, 0xCE, 0xCA, 0xA1, 0xA3 };
            Assert.Equal("拒绝访问。", Cmd.DecodeConsole(gbk));
            // Empty input must give an empty string, not null.
            Assert.Equal("", Cmd.DecodeConsole(new byte[0]));
        }
    }
}
