/*
 * Run the bridge against RegisterStandIn on a serial line to load tables, and against PtyPos as a
 * POS on a serial port. The loaded tables are checked in three places: ShtrihTables.json, the grid
 * shown for a combo entry, and the POS commands that read and write table fields. Data is indexed
 * by the table number as it is and by a zero-based row, and the combo lists the tables starting
 * from table 1.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace COM2IKKM.Tests
{
    /// <summary>The jobs on a serial line: the register tables loaded from a register, and the POS link.</summary>
    public class SerialTests
    {
        [Fact]
        public void TablesLoadFromTheRegisterIntoTheFileAndTheView()
        {
            using (var register = new RegisterStandIn())
            using (new IKKMStandIn())
            {
                using (var bridge = new Bridge())
                {
                    bridge.LoadTables(register.Port);
                    // Row 3 of table 4 is Data[4][2], because the table number indexes Data
                    // directly and rows count from 0.
                    Assert.Equal((string)register.Value(4, 3, 1), (string)Bridge.ReadJson("ShtrihTables.json")["Data"][4][2]["Строка"]);
                    DataTable first = Shown(bridge, 0);
                    Assert.Equal((int)register.Value(1, 1, 7), first.Rows[0]["Параметр 7"]);
                }
                // This second bridge makes no LoadTables call, so the tables it shows must come
                // from what it read at start.
                using (var bridge = new Bridge(aFresh: false))
                {
                    DataTable passwords = Shown(bridge, 1);
                    // Combo index 1 is table 2, which has 30 rows; its row 5 is Rows[4].
                    Assert.Equal(30, passwords.Rows.Count);
                    Assert.Equal((int)register.Value(2, 5, 1), Convert.ToInt32(passwords.Rows[4]["Пароль"]));
                    Assert.Equal((string)register.Value(2, 5, 2), passwords.Rows[4]["Имя"]);
                }
            }
        }

        [Fact]
        public void LoadFromAPortThatDoesNotExistOrARegisterWithFewerFieldsKeepsTheWindowAndTheTables()
        {
            using (var register = new RegisterStandIn(40))
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                DataTable before = Shown(bridge, 1);
                // A missing port and a register that refuses fields 41-44 both leave the window
                // open with the very same DataTable bound, so a failed load replaces nothing.
                bridge.LoadTables("/dev/ttyNONE");
                Assert.True(bridge.Form.Visible);
                Assert.Same(before, Shown(bridge, 1));
                // Its table 1 has 40 fields: it answers the bridge's fields 41-44 with an error
                bridge.LoadTables(register.Port);
                Assert.True(bridge.Form.Visible);
                Assert.Same(before, Shown(bridge, 1));
            }
        }

        [Fact]
        public void PosReadsZeroFromAFieldThatALoadLeftUnread()
        {
            using (var register = new RegisterStandIn())
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                // The register is switched off in the middle of the values, long before those of table 9
                bridge.Form.BeginInvoke((Action)(() => bridge.LoadTables(register.Port)));
                Bridge.Until(() => register.Output("VALUE 1 1 5 ").FirstOrDefault(), "the register's values");
                register.Dispose();
                bridge.Ui(() => { });
                // 0x1F for table 9, row 17 (two bytes, low byte first) and field 5 answers error 0
                // with a value of 0, because the load never reached that field.
                Assert.Equal(new byte[] { 0x1F, 0, 0 }, bridge.Pos.Command(0x1F, 9, 17, 0, 5));
            }
        }

        /// <summary>The table that the grid shows once the combo box holds the given entry.</summary>
        private static DataTable Shown(Bridge aBridge, int aIndex)
        {
            DataTable table = null;
            aBridge.Ui(() =>
            {
                var tables = aBridge.Control<ComboBox>("comboBoxTables");
                // SelectedIndex is set only when it differs; in either case the grid's DataSource
                // is read after the combo's handler has run.
                if (tables.SelectedIndex != aIndex)
                    tables.SelectedIndex = aIndex;
                table = (DataTable)aBridge.Control<DataGridView>("dataGridViewTable").DataSource;
            });
            return table;
        }

        [Fact]
        public void PosReadsAndWritesTheLoadedTables()
        {
            using (var register = new RegisterStandIn())
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                bridge.LoadTables(register.Port);
                var pos = bridge.Pos;
                // In the 0x2D answer, a 40-byte zero-padded CP1251 name starts at byte 2, the row
                // count is in bytes 42-43 and the field count in byte 44; table 4 has 16 rows of
                // one field.
                byte[] table = pos.Command(0x2D, 4);
                Assert.Equal("Текст в чеке", PosLink.Cp1251.GetString(table, 2, 40).TrimEnd('\0'));
                Assert.Equal(16, BitConverter.ToUInt16(table, 42));
                Assert.Equal(1, table[44]);
                // 0x2E returns the field name in the same 40-byte form, followed by the two bytes
                // 0 and 4.
                byte[] field = pos.Command(0x2E, 2, 1);
                Assert.Equal("Пароль", PosLink.Cp1251.GetString(field, 2, 40).TrimEnd('\0'));
                Assert.Equal(new byte[] { 0, 4 }, field.Skip(42).Take(2));
                // 0x1F takes the table, the row as two bytes and the field, and the integer value
                // comes back starting at byte 2.
                Assert.Equal((int)register.Value(2, 5, 1), BitConverter.ToInt32(pos.Command(0x1F, 2, 5, 0, 1), 2));

                // 0x1E writes with the same addressing plus the appended text; the new text must
                // reach both the saved file and later reads.
                Assert.Equal(0, pos.Command(0x1E, new byte[] { 4, 3, 0, 1 }.Concat(PosLink.Text("Спасибо за покупку")).ToArray())[1]);
                Assert.Equal("Спасибо за покупку", (string)Bridge.ReadJson("ShtrihTables.json")["Data"][4][2]["Строка"]);
                byte[] text = pos.Command(0x1F, 4, 3, 0, 1);
                Assert.Equal("Спасибо за покупку", PosLink.Cp1251.GetString(text, 2, text.Length - 2));
            }
        }

        [Fact]
        public void PosOnASerialPortIsAnswered()
        {
            using (var ikkm = new IKKMStandIn())
            using (var pos = new PtyPos())
            using (var bridge = new Bridge(new { SerialPort = pos.Name }, pos))
            {
                Assert.Equal(ShtrihMCommand.ECR_ST_SHIFTCLOSED, pos.Command(0x11)[15]);
                // A frame whose check byte is wrong is refused, for the POS to send it again
                pos.Ready();
                byte[] bad = PosLink.Frame(0x11);
                bad[bad.Length - 1] ^= 0xFF;
                pos.Write(bad);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
                pos.OpenCheck(0);
                pos.Pause = 1500;
                pos.Line(0x80, 1000, 100, "Хлеб");
                pos.Pause = 0;
                Assert.Equal(0, pos.CloseCheck(100)[1]);
                Assert.Equal("100", (string)Assert.Single(ikkm.Requests("api"))["sale"]);
                // After a sale of 100, 0xAE returns it as 6 bytes from offset 4 and 0x62 as 8
                // bytes from offset 3; both are widened to a long for the comparison.
                Assert.Equal(100, BitConverter.ToInt64(pos.Command(0xAE).Skip(4).Take(6).Concat(new byte[2]).ToArray(), 0));
                Assert.Equal(100, BitConverter.ToInt64(pos.Command(0x62).Skip(3).Take(8).ToArray(), 0));
            }
        }
    }
}
