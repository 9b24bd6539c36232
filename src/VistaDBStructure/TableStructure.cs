namespace VistaDBStructure { public class TableStructure { public static string ConvertTblName(string n) { return n; } } }
