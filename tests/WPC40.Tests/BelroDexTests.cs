/*
 * Builds a parameter file in a temp path, loads it through BelroDex.ReadOffline and checks how
 * each command, process, status, remote and I/O entry lands in the lists. It then probes Open,
 * Close and SendCommandAndWaitForResul against a port path that names no device. Each test makes
 * its own BelroDex, so no object state is shared between them.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WPC40.Tests
{
    /// <summary>
    /// BelroDex's parameter files and its port handling, through the calls MainWindow makes.
    /// </summary>
    public class BelroDexTests
    {
        private static string WriteParameterFile(bool withRcIo)
        {
            // Twenty-one curve points have X from -10000 to 10000 in steps of 1000 and Y at half
            // of X. The tests expect only the 13 from X = -2000 (j = 8) up to X = 10000 (j = 20)
            // to fall within the CURVE command's Min and Max.
            string curve = string.Join(" ", Enumerable.Range(0, 21).Select(j => "X" + j + "=\"" + ((j - 10) * 1000) + "\" Y" + j + "=\"" + ((j - 10) * 500) + "\""));
            // The first module carries one command of each kind the tests read. The RcIo block is
            // left out when withRcIo is false, so ListeRCio can be checked to stay empty.
            string module =
                "<Commands>" +
                "<CCmd Name=\"SPEED\" Type=\"2\" AType=\"1\" VList=\"\" VType=\"0\" GCode=\"3\" Min=\"0\" Max=\"100\" Help=\"speed\"><Para Val=\"42\" /></CCmd>" +
                "<CCmd Name=\"MODE\" Type=\"1\" AType=\"1\" VList=\"ON|OFF|AUTO\" VType=\"0\" GCode=\"3\" Min=\"0\" Max=\"2\" Help=\"mode\"><Para Txt=\"OFF\" /></CCmd>" +
                "<CCmd Name=\"CURVE\" Type=\"6\" AType=\"2\" VList=\"\" VType=\"0\" GCode=\"3\" Min=\"-2000\" Max=\"10000\" Help=\"curve\"><Para " + curve + " /></CCmd>" +
                "<CCmd Name=\"AIN1\" Type=\"7\" AType=\"2\" VList=\"\" VType=\"0\" GCode=\"3\" Min=\"0\" Max=\"10000\" Help=\"ain\"><Para A=\"10\" B=\"20\" C=\"30\" X=\"V\" /></CCmd>" +
                "<CCmd Name=\"AIN2\" Type=\"7\" AType=\"2\" VList=\"\" VType=\"0\" GCode=\"3\" Min=\"0\" Max=\"10000\" Help=\"ain\"><Para A=\"1\" B=\"2\" C=\"3\" X=\"C\" /></CCmd>" +
                "</Commands>" +
                "<ProzessData><PCmd Name=\"I\" Type=\"0\" AType=\"1\" PhysUnit=\"mA\" VType=\"0\" GCode=\"1\" CompFactor=\"10\" Help=\"current\" /></ProzessData>" +
                "<StatusInfo><SCmd Name=\"ERR\" Type=\"10\" AType=\"1\" GCode=\"1\" BIndex=\"3\" BActive=\"True\" BInvers=\"False\" BColor=\"2\" Help=\"error\" /></StatusInfo>" +
                "<RemoteCtrl><RCmd Name=\"RC1\" Type=\"11\" AType=\"1\" VType=\"0\" GCode=\"1\" Help=\"remote\" /></RemoteCtrl>" +
                (withRcIo ? "<RcIo><RIo Name=\"DI1\" Type=\"11\" AType=\"1\" VType=\"1\" Help=\"input\" /></RcIo>" : "");
            // Two modules let a caller pick one by index, and index 2 points past both.
            string path = Path.GetTempFileName();
            File.WriteAllText(path,
                "<GARRORIO-ModulCmdList>" +
                "<Modul Note=\"\" ID=\"WPC 40 V1.0(0)\">" + module + "</Modul>" +
                "<Modul Note=\"\" ID=\"SECOND\"><Commands /><ProzessData /><StatusInfo /><RemoteCtrl /></Modul>" +
                "</GARRORIO-ModulCmdList>");
            return path;
        }

        [Fact]
        public void ReadOffline_FillsTheListsFromTheFile()
        {
            var belroDex = new BelroDex();
            string id = belroDex.ReadOffline(WriteParameterFile(true), 0);

            // The module's ID attribute is "WPC 40 V1.0(0)", and the returned id is expected
            // without the trailing "(0)".
            Assert.Equal("WPC 40 V1.0", id);
            Assert.Equal(5, belroDex.ListeCommands.Count);

            // Commands are expected in file order: SPEED, MODE, CURVE, AIN1, AIN2.
            LiCommands numeric = belroDex.ListeCommands[0];
            Assert.Equal(42, numeric.NumPara);
            Assert.Equal("42", numeric.TextPara);

            LiCommands text = belroDex.ListeCommands[1];
            Assert.Equal("OFF", text.TextPara);
            Assert.Equal(new[] { "ON", "OFF", "AUTO" }, text.Options);
            Assert.Equal(3, text.NoOfOptions);

            // Point 0 is j = 8 (X -2000, named CURVE:-2), and point 12 is j = 20, whose Y is 10 *
            // 500 = 5000.
            LiCommands curve = belroDex.ListeCommands[2];
            Assert.Equal(13, curve.Points.Count);
            Assert.Equal("CURVE:-2", curve.Points[0].Name);
            Assert.Equal(-2000, curve.Points[0].Xpoint);
            Assert.Equal(5000, curve.Points[12].Ypoint);

            Assert.Equal(new short[] { 10, 20, 30 }, belroDex.ListeCommands[3].AinPara);
            Assert.Equal("V", belroDex.ListeCommands[3].AinMode);
            // The text joins the three AIN values and the mode, with two spaces between each.
            Assert.Equal("10  20  30  V", belroDex.ListeCommands[3].TextPara);
            Assert.Equal("C", belroDex.ListeCommands[4].AinMode);

            LiProzessdaten prozess = Assert.Single(belroDex.ListeProzessData);
            Assert.Equal("mA", prozess.PhysUnit);
            Assert.Equal(10, prozess.CompFactor);
            LiStatusinfo status = Assert.Single(belroDex.ListeStatusInfo);
            Assert.Equal(3, status.BIndex);
            Assert.True(status.BActive);
            Assert.Equal("RC1", Assert.Single(belroDex.ListeRemote).Name);
            Assert.Equal("DI1", Assert.Single(belroDex.ListeRCio).Name);
        }

        [Fact]
        public void ReadOffline_TakesTheModuleByIndexAndReplacesTheLists()
        {
            var belroDex = new BelroDex();
            string path = WriteParameterFile(false);
            belroDex.ReadOffline(path, 0);

            Assert.Empty(belroDex.ListeRCio);

            // Reading the second module on the same object must replace the first module's lists,
            // not add to them.
            Assert.Equal("SECOND", belroDex.ReadOffline(path, 1));
            Assert.Empty(belroDex.ListeCommands);
            Assert.Empty(belroDex.ListeProzessData);
            Assert.Empty(belroDex.ListeRemote);

            // There is no module at index 2, so an empty id and empty lists are expected.
            Assert.Equal(string.Empty, belroDex.ReadOffline(path, 2));
            Assert.Empty(belroDex.ListeCommands);
        }

        [Fact]
        public void Open_APortThatDoesNotExist_AnswersAnErrorCode()
        {
            var belroDex = new BelroDex();

            // Opening fails here; the expected code is -3 for a second argument of 19200 with both
            // flags false, and -2 for 0 with the first flag true.
            Assert.Equal(-3, belroDex.Open("/dev/wpc40-none", 19200, false, false));
            Assert.Equal(-2, belroDex.Open("/dev/wpc40-none", 0, true, false));
            Assert.False(belroDex.IsOpen);
            // With no port open, Close is expected to answer -1, and a command is expected to
            // answer the text ERROR!! instead of a reply.
            Assert.Equal(-1, belroDex.Close());
            Assert.Equal("ERROR!!", belroDex.SendCommandAndWaitForResul("ID\r"));
        }
    }
}
