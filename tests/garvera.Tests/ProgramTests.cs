/*
 * Checks machine code format and stability where WMI gives nothing, and that no authorisation code
 * is stored for the test user.
 */
using Xunit;

namespace TordeLio.Tests {
    public class ProgramTests {
        // 授权信息：Mono 下 WMI 取不到，机器码仍然稳定；没有授权码时为 ""（未激活）
        [Fact]
        public void AuthInfoWithoutWmiOrCode() {
            string code = Program.GetMachineCode();
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", code);
            Assert.Equal(code, Program.GetMachineCode());
            Assert.Equal("", Program.GetBoardSn());
            Assert.Equal("", ZipAuth.Read("code"));
        }
    }
}
