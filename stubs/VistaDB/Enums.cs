// Stand-in for the database engine's enumerations: only the members the wizard uses.
namespace VistaDB
{
    /// <summary>
    /// Column types. Each N-type is its ANSI type plus one; Binary and VarBinary (25 and 26) are
    /// the other two types that take a width.
    /// </summary>
    public enum VistaDBType
    {
        Char = 0,
        NChar = 1,
        VarChar = 2,
        NVarChar = 3,
        Text = 4,
        NText = 5,
        TinyInt = 6,
        SmallInt = 7,
        Int = 8,
        BigInt = 9,
        Real = 10,
        Float = 11,
        Decimal = 12,
        Money = 13,
        SmallMoney = 14,
        Bit = 15,
        DateTime = 16,
        SmallDateTime = 17,
        Image = 18,
        UniqueIdentifier = 19,
        Timestamp = 20,
        Date = 21,
        Time = 22,
        DateTime2 = 23,
        DateTimeOffset = 24,
        Binary = 25,
        VarBinary = 26
    }

    public enum VistaDBDatabaseOpenMode
    {
        ExclusiveReadWrite,
        ExclusiveReadOnly
    }

    public enum VistaDBReferentialIntegrity
    {
        None = 0,
        Cascade = 1,
        SetNull = 2,
        SetDefault = 3
    }
}
