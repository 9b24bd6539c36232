/*
 * Checks AccessReader.GetVistaDBType, which takes an OleDbType and a flag for long data, both as
 * ints, and returns a VistaDBType as an int. The long flag picks the large-object type: WChar
 * gives NVarChar or NText, Binary gives VarBinary or Image, and long VarChar gives Text. Variant
 * with no long flag falls back to NText.
 */
using System.Data.OleDb;
using AccessDataReader;
using VistaDB;
using Xunit;

namespace DataMigrationWizard.Tests
{
    public class AccessReaderTests
    {
        [Theory]
        [InlineData(OleDbType.WChar, false, VistaDBType.NVarChar)]
        [InlineData(OleDbType.WChar, true, VistaDBType.NText)]
        [InlineData(OleDbType.VarChar, true, VistaDBType.Text)]
        [InlineData(OleDbType.Binary, false, VistaDBType.VarBinary)]
        [InlineData(OleDbType.Binary, true, VistaDBType.Image)]
        [InlineData(OleDbType.UnsignedTinyInt, false, VistaDBType.TinyInt)]
        [InlineData(OleDbType.Integer, false, VistaDBType.Int)]
        [InlineData(OleDbType.Double, false, VistaDBType.Float)]
        [InlineData(OleDbType.Currency, false, VistaDBType.Money)]
        [InlineData(OleDbType.Numeric, false, VistaDBType.Decimal)]
        [InlineData(OleDbType.Date, false, VistaDBType.DateTime)]
        [InlineData(OleDbType.Boolean, false, VistaDBType.Bit)]
        [InlineData(OleDbType.Guid, false, VistaDBType.UniqueIdentifier)]
        [InlineData(OleDbType.Variant, false, VistaDBType.NText)]
        public void GetVistaDBTypeMapsOleDbTypes(OleDbType oleDbType, bool isLong, VistaDBType expected)
        {
            // Both enums are cast to int, so a wrong mapping fails as an unequal number rather
            // than as an enum name.
            Assert.Equal((int)expected, AccessReader.GetVistaDBType((int)oleDbType, isLong));
        }
    }
}
