/*
 * Tests the static helpers of SQLReader. GetVistaDBType turns SQL Server type names into
 * VistaDBType values. RemoveOleHeader strips an Access OLE wrapper from binary field data and
 * passes other values through unchanged. Each test builds its input in memory and compares it with
 * the exact expected result.
 */
using System.IO;
using System.Text;
using SQLDataReader;
using VistaDB;
using Xunit;

namespace DataMigrationWizard.Tests
{
    public class SqlReaderTests
    {
        /// <summary>
        /// The cases show that letter case is ignored ("NVARCHAR"), that the "(max)" forms map to
        /// the large-object types, and that geography maps to NText.
        /// </summary>
        [Theory]
        [InlineData("varchar", VistaDBType.VarChar)]
        [InlineData("NVARCHAR", VistaDBType.NVarChar)]
        [InlineData("varchar(max)", VistaDBType.Text)]
        [InlineData("nvarchar(max)", VistaDBType.NText)]
        [InlineData("ntext", VistaDBType.NText)]
        [InlineData("image", VistaDBType.Image)]
        [InlineData("varbinary(max)", VistaDBType.Image)]
        [InlineData("binary", VistaDBType.Binary)]
        [InlineData("varbinary", VistaDBType.VarBinary)]
        [InlineData("numeric", VistaDBType.Decimal)]
        [InlineData("money", VistaDBType.Money)]
        [InlineData("datetime2", VistaDBType.DateTime2)]
        [InlineData("rowversion", VistaDBType.Timestamp)]
        [InlineData("geography", VistaDBType.NText)]
        public void GetVistaDBTypeMapsTypeNames(string typeName, VistaDBType expected)
        {
            // GetVistaDBType returns an int, so the expected enum value is cast before comparing.
            Assert.Equal((int)expected, SQLReader.GetVistaDBType(typeName));
        }

        [Fact]
        public void RemoveOleHeaderKeepsOnlyTheNativeData()
        {
            byte[] native = { 1, 2, 3, 4, 5 };
            MemoryStream stream = new MemoryStream();
            // BinaryWriter writes each Int32 as four little-endian bytes, so every length prefix
            // below takes four bytes.
            BinaryWriter writer = new BinaryWriter(stream);
            // Access header (signature, its length 20), then the OLE 1.0 embedded object.
            writer.Write(new byte[] { 0x15, 0x1C, 20, 0 });
            // Sixteen zero bytes pad the header to the 20 bytes stated in its third byte, so the
            // OLE data starts at offset 20.
            writer.Write(new byte[16]);
            writer.Write(0x501);
            writer.Write(2);
            // Each name is an Int32 length followed by its ASCII bytes with the null included,
            // e.g. "Package\0" has length 8.
            foreach (string name in new[] { "Package\0", "\0", "\0" })
            {
                writer.Write(name.Length);
                writer.Write(Encoding.ASCII.GetBytes(name));
            }
            // The native data follows as a length-prefixed block, and only these five bytes are
            // expected back.
            writer.Write(native.Length);
            writer.Write(native);

            Assert.Equal(native, (byte[])SQLReader.RemoveOleHeader(stream.ToArray()));
        }

        [Fact]
        public void RemoveOleHeaderKeepsOtherValues()
        {
            // The second byte differs from the header signature above, so these bytes must come
            // back unchanged; a string value passes through as well.
            byte[] plain = { 0x15, 0x1D, 1, 2, 3, 4, 5, 6 };
            Assert.Equal(new byte[] { 0x15, 0x1D, 1, 2, 3, 4, 5, 6 }, (byte[])SQLReader.RemoveOleHeader(plain));
            Assert.Equal("text", SQLReader.RemoveOleHeader("text"));
        }
    }
}
