/*
 * Converts a TestBank into the six-table DataSet the legacy engine reads, building each table's
 * columns first and then adding one row per item of the matching bank collection. The part table's
 * per-skill columns come from bank.Skills, so they must exist before any part row is filled.
 * FindStructureRow then looks up rows in table 1 of a DataSet shaped this way.
 */
using System.Data;
using PelbeTec.Core.Models;

namespace PelbeTec.Core.DocumentEngine.Legacy;

/// <summary>Builds the DataSet the legacy document engine reads by table
/// index: [0] parts, [1] structures, [2] structure details, [3] settings,
/// [4] skills, [5] groups. Tables are unnamed.</summary>
public static class TestBankDataSetAdapter
{
    public static DataSet ToDataSet(TestBank bank)
    {
        // The order of the ds.Tables.Add calls fixes each table's index, so reordering them would
        // change which table the engine reads as parts, structures and so on.
        var ds = new DataSet();

        // Table[0] = parts, plus one MTN_<skillMa> column per skill
        var parts = new DataTable();
        parts.Columns.Add("STT", typeof(int));
        parts.Columns.Add("Ma", typeof(string));
        parts.Columns.Add("Ten", typeof(string));
        parts.Columns.Add("TenTep", typeof(string));
        parts.Columns.Add("LoaiCH", typeof(int));
        parts.Columns.Add("SoCau", typeof(int));
        parts.Columns.Add("Nhom", typeof(string));
        // Skills with a null or empty Ma are skipped, and so are repeats, so each distinct Ma
        // gives exactly one column; for example, skills "A", "A" and "" give only MTN_A.
        foreach (var s in bank.Skills)                    // MTN_<skillMa>
            if (!string.IsNullOrEmpty(s.Ma) && !parts.Columns.Contains("MTN_" + s.Ma))
                parts.Columns.Add("MTN_" + s.Ma, typeof(int));
        // STT numbers rows from 1 in enumeration order and ignores any value stored on the item;
        // it restarts at 1 for each numbered table.
        int stt = 1;
        foreach (var p in bank.Parts)
        {
            var r = parts.NewRow();
            r["STT"] = stt++; r["Ma"] = p.Ma; r["Ten"] = p.Ten; r["TenTep"] = p.TenTep;
            r["LoaiCH"] = p.LoaiCH; r["SoCau"] = p.SoCau; r["Nhom"] = p.Nhom;
            // A count whose key has no matching column is dropped, and a skill column with no
            // count stays DBNull; for example, SkillCounts {A:3, B:2} with only MTN_A present sets
            // MTN_A to 3 and ignores B.
            foreach (var kv in p.SkillCounts)
            {
                string col = "MTN_" + kv.Key;
                if (parts.Columns.Contains(col)) r[col] = kv.Value;
            }
            parts.Rows.Add(r);
        }
        ds.Tables.Add(parts);

        // Table[1] = structures (BatDauLai/LuiDong are left empty)
        var structures = new DataTable();
        structures.Columns.Add("STT", typeof(int));
        structures.Columns.Add("Ma", typeof(string));
        structures.Columns.Add("Ten", typeof(string));
        structures.Columns.Add("ThoiGian", typeof(int));
        structures.Columns.Add("Tron", typeof(bool));
        structures.Columns.Add("TieuDeCau", typeof(string));
        structures.Columns.Add("CuoiDe", typeof(string));
        structures.Columns.Add("TieuDe", typeof(string));
        structures.Columns.Add("MaDe", typeof(string));
        structures.Columns.Add("ThoiLuong", typeof(string));
        structures.Columns.Add("KhoangCachPA", typeof(string));
        structures.Columns.Add("BatDauLai", typeof(string));
        structures.Columns.Add("LuiDong", typeof(string));
        stt = 1;
        foreach (var st in bank.Structures)
        {
            var r = structures.NewRow();
            r["STT"] = stt++; r["Ma"] = st.Ma; r["Ten"] = st.Ten; r["ThoiGian"] = st.ThoiGian;
            r["Tron"] = st.Tron; r["TieuDeCau"] = st.TieuDeCau; r["CuoiDe"] = st.CuoiDe;
            r["TieuDe"] = st.TieuDe; r["MaDe"] = st.MaDe; r["ThoiLuong"] = st.ThoiLuong;
            r["KhoangCachPA"] = st.KhoangCachPA;
            structures.Rows.Add(r);
        }
        ds.Tables.Add(structures);

        // Table[2] = all structure details
        var details = new DataTable();
        details.Columns.Add("STT", typeof(int));
        details.Columns.Add("Ma", typeof(string));
        details.Columns.Add("Ten", typeof(string));
        details.Columns.Add("SoLuong", typeof(int));
        details.Columns.Add("Phan", typeof(string));
        details.Columns.Add("Diem", typeof(string));
        details.Columns.Add("Tron", typeof(bool));
        details.Columns.Add("NhomTron", typeof(string));
        details.Columns.Add("SoPhanCon", typeof(int));
        details.Columns.Add("NoiDung", typeof(string));
        stt = 1;
        // SoPhanCon 0 (unset, as the migrator writes an empty cell) stays DBNull, which the engine
        // reads as a part that moves alone within its NhomTron group.
        foreach (var d in bank.Details)
        {
            var r = details.NewRow();
            r["STT"] = stt++; r["Ma"] = d.Ma; r["Ten"] = d.Ten; r["SoLuong"] = d.SoLuong;
            r["Phan"] = d.Phan; r["Diem"] = d.Diem; r["Tron"] = d.Tron; r["NhomTron"] = d.NhomTron;
            // Any value not above zero, negatives included, becomes DBNull; for example, 2 stays 2
            // and -1 becomes DBNull.
            r["SoPhanCon"] = d.SoPhanCon > 0 ? d.SoPhanCon : DBNull.Value; r["NoiDung"] = RtfText.ToBoldRtf(d.NoiDung); // the bank keeps plain text; the engine inserts RTF
            details.Rows.Add(r);
        }
        ds.Tables.Add(details);

        // Table[3] = settings as Name/Value pairs
        var settings = new DataTable();
        // Every setting value is stored as a string, and the rows follow the enumeration order of
        // bank.Settings.
        settings.Columns.Add("Name", typeof(string));
        settings.Columns.Add("Value", typeof(string));
        foreach (var kv in bank.Settings)
        {
            var r = settings.NewRow(); r["Name"] = kv.Key; r["Value"] = kv.Value;
            settings.Rows.Add(r);
        }
        ds.Tables.Add(settings);

        // Table[4] = skills
        var skills = new DataTable();
        skills.Columns.Add("Ma", typeof(string));
        skills.Columns.Add("Ten", typeof(string));
        skills.Columns.Add("GhiChu", typeof(string));
        // Skills with an empty or repeated Ma still get a row here, even though they got no MTN_
        // column in the parts table.
        foreach (var s in bank.Skills)
        {
            var r = skills.NewRow(); r["Ma"] = s.Ma; r["Ten"] = s.Ten; r["GhiChu"] = s.GhiChu;
            skills.Rows.Add(r);
        }
        ds.Tables.Add(skills);

        // Table[5] = groups
        var groups = new DataTable();
        groups.Columns.Add("Ma", typeof(string));
        groups.Columns.Add("Ten", typeof(string));
        groups.Columns.Add("Cha", typeof(string));
        groups.Columns.Add("TT", typeof(int));
        foreach (var gp in bank.Groups)
        {
            var r = groups.NewRow();
            r["Ma"] = gp.Ma; r["Ten"] = gp.Ten; r["Cha"] = gp.Cha; r["TT"] = gp.TT;
            groups.Rows.Add(r);
        }
        ds.Tables.Add(groups);
        return ds;
    }

    /// <summary>Returns the first structure row (Table[1]) whose Ma matches,
    /// or null.</summary>
    public static DataRow? FindStructureRow(DataSet ds, string structureMa)
    {
        // Expects table 1 to exist, as ToDataSet produces it; a DataSet with fewer tables makes
        // this indexer throw.
        var dt = ds.Tables[1];
        // Single quotes are doubled so the code is read as one string literal in the Select
        // filter; for example, O'B becomes 'O''B' and matches the text O'B.
        var hits = dt.Select("Ma='" + structureMa.Replace("'", "''") + "'");
        // When several rows share the same Ma, only the first of the returned matches is given
        // back.
        return hits.Length > 0 ? hits[0] : null;
    }
}
