/*
 * Reads the DataSet that BinaryFormatter stored in a question-bank folder's NHCH.xml and writes it
 * out as indented JSON. MigrateBank checks both paths and deserializes through PelbeTecBinder, so
 * only the types that binder allows are bound. It then hands the DataSet to ConvertDataSet, which
 * maps the tables by position into private DTOs: 0 parts, 1 structures, 2 details, 3 settings, 4
 * skills and 5 groups. The Str, Int and Bool readers turn missing columns, nulls and unparsable
 * cells into an empty string, zero or false, so an incomplete table schema still converts instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;

namespace PelbeTec.Migrator
{
    /// <summary>
    /// Converts a legacy DataSet-serialized question bank (NHCH.xml, BinaryFormatter
    /// encoded) to NHCH.json.
    /// </summary>
    internal static class BankMigration
    {
        /// <summary>
        /// Root of the JSON output; the property names are emitted exactly as written, since
        /// SerializeObject is called without a naming strategy. Every list starts empty, so a table
        /// the DataSet lacks serializes as [] rather than null.
        /// </summary>
        private class TestBankDto
        {
            public List<PartDto> parts { get; set; } = new List<PartDto>();
            public List<StructureDto> structures { get; set; } = new List<StructureDto>();
            public List<DetailDto> details { get; set; } = new List<DetailDto>();
            public Dictionary<string, string> settings { get; set; } = new Dictionary<string, string>();
            public List<SkillDto> skills { get; set; } = new List<SkillDto>();
            public List<GroupDto> groups { get; set; } = new List<GroupDto>();
        }

        /// <summary>
        /// One row of table 0.
        /// </summary>
        private class PartDto
        {
            public string ma { get; set; } = "";
            public string ten { get; set; } = "";
            public string tenTep { get; set; } = "";
            public int loaiCH { get; set; }
            public int soCau { get; set; } = 0;
            public string nhom { get; set; } = "";
            /// <summary>
            /// Keyed by skill code from table 4 and holding only codes whose MTN_&lt;code&gt;
            /// column exists; e.g. codes A and B with only column MTN_A present give {"A": n}.
            /// </summary>
            public Dictionary<string, int> skillCounts { get; set; } = new Dictionary<string, int>();
        }

        /// <summary>
        /// One row of table 1. ConvertDataSet never assigns soDe, startMaDe, kieuDapAn or codes, so
        /// they always serialize as 1, 1, 0 and [].
        /// </summary>
        private class StructureDto
        {
            public string ma { get; set; } = "";
            public string ten { get; set; } = "";
            public int thoiGian { get; set; } = 0;
            public bool tron { get; set; }
            public string tieuDeCau { get; set; } = "";
            public string cuoiDe { get; set; } = "";
            public string tieuDe { get; set; } = "";
            public string maDe { get; set; } = "";
            public string thoiLuong { get; set; } = "";
            public string khoangCachPA { get; set; } = "";
            public int soDe { get; set; } = 1;
            public int startMaDe { get; set; } = 1;
            public int kieuDapAn { get; set; } = 0;
            public List<string> codes { get; set; } = new List<string>();
        }

        /// <summary>
        /// One row of table 2; diem keeps the cell's text form rather than a number.
        /// </summary>
        private class DetailDto
        {
            public string ma { get; set; } = "";
            public string ten { get; set; } = "";
            public string phan { get; set; } = "";
            public string diem { get; set; } = "";
            public bool tron { get; set; }
            public string nhomTron { get; set; } = "";
            public int soLuong { get; set; } = 0;
            public int soPhanCon { get; set; } = 0;
            public string noiDung { get; set; } = "";
        }

        /// <summary>
        /// One row of table 4; rows with an empty code are still kept here.
        /// </summary>
        private class SkillDto
        {
            public string ma { get; set; } = "";
            public string ten { get; set; } = "";
            public string ghiChu { get; set; } = "";
        }

        /// <summary>
        /// One row of table 5; cha is copied as text and not checked against other groups' codes.
        /// </summary>
        private class GroupDto
        {
            public string ma { get; set; } = "";
            public string ten { get; set; } = "";
            public int tt { get; set; } = 0;
            public string cha { get; set; } = "";
        }

        /// <summary>
        /// Returns 0 on success or when there is nothing to do, and 1 on any failure; Program
        /// passes this straight out as the process exit code.
        /// </summary>
        public static int MigrateBank(string folder)
        {
            string xmlPath = Path.Combine(folder, "NHCH.xml");
            string jsonPath = Path.Combine(folder, "NHCH.json");

            if (!File.Exists(xmlPath))
            {
                Console.WriteLine("[skip] " + xmlPath + " not found.");
                return 0;
            }
            // An existing NHCH.json is never overwritten, so rerunning over a migrated folder only
            // prints a skip.
            if (File.Exists(jsonPath))
            {
                Console.WriteLine("[skip] " + jsonPath + " already exists. Delete it first if you want to re-migrate.");
                return 0;
            }
            try
            {
                using FileStream fs = File.OpenRead(xmlPath);
                // Any type outside the binder's list raises SerializationException during
                // Deserialize, which the catch below turns into exit code 1.
                BinaryFormatter bf = new BinaryFormatter { Binder = new PelbeTecBinder() };
                // The cast throws if the root object is not a DataSet; that is also caught below.
                DataSet ds = (DataSet)bf.Deserialize(fs);
                TestBankDto bank = ConvertDataSet(ds);
                // The JSON is written only after deserialization and conversion have both
                // finished, so a failure in either leaves no NHCH.json and the next run tries
                // again.
                File.WriteAllText(jsonPath, JsonConvert.SerializeObject(bank, Formatting.Indented));
                Console.WriteLine($"[ok]  NHCH.xml → {jsonPath} " +
                    $"(parts={bank.parts.Count}, structures={bank.structures.Count}, " +
                    $"details={bank.details.Count}, skills={bank.skills.Count}, groups={bank.groups.Count})");
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is printed; the stack trace is dropped.
                Console.WriteLine("[err] NHCH.xml in " + folder + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Each table is read only if the DataSet has enough tables, so a DataSet with fewer tables
        /// yields empty lists for the rest rather than an exception.
        /// </summary>
        private static TestBankDto ConvertDataSet(DataSet ds)
        {
            TestBankDto bank = new TestBankDto();

            // Empty codes are left out here so no bare "MTN_" column is looked up, but the row
            // still becomes a SkillDto below.
            List<string> skillCodes = new List<string>();
            // Table 4 first: need skill codes to look up MTN_<code> columns on Table 0.
            if (ds.Tables.Count > 4)
            {
                foreach (DataRow row in ds.Tables[4].Rows)
                {
                    string ma = Str(row, "Ma");
                    if (!string.IsNullOrEmpty(ma))
                        skillCodes.Add(ma);
                    bank.skills.Add(new SkillDto { ma = ma, ten = Str(row, "Ten"), ghiChu = Str(row, "GhiChu") });
                }
            }

            if (ds.Tables.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    PartDto part = new PartDto
                    {
                        ma = Str(row, "Ma"),
                        ten = Str(row, "Ten"),
                        tenTep = Str(row, "TenTep"),
                        loaiCH = Int(row, "LoaiCH"),
                        soCau = Int(row, "SoCau"),
                        nhom = Str(row, "Nhom"),
                    };
                    // Runs once per part row; a duplicate skill code writes the same key again
                    // with the same value.
                    foreach (string code in skillCodes)
                    {
                        string col = "MTN_" + code;
                        if (ds.Tables[0].Columns.Contains(col))
                            part.skillCounts[code] = Int(row, col);
                    }
                    bank.parts.Add(part);
                }
            }

            if (ds.Tables.Count > 1)
            {
                foreach (DataRow row in ds.Tables[1].Rows)
                {
                    bank.structures.Add(new StructureDto
                    {
                        ma = Str(row, "Ma"),
                        ten = Str(row, "Ten"),
                        thoiGian = Int(row, "ThoiGian"),
                        tron = Bool(row, "Tron"),
                        tieuDeCau = Str(row, "TieuDeCau"),
                        cuoiDe = Str(row, "CuoiDe"),
                        tieuDe = Str(row, "TieuDe"),
                        maDe = Str(row, "MaDe"),
                        thoiLuong = Str(row, "ThoiLuong"),
                        khoangCachPA = Str(row, "KhoangCachPA"),
                    });
                }
            }

            if (ds.Tables.Count > 2)
            {
                foreach (DataRow row in ds.Tables[2].Rows)
                {
                    bank.details.Add(new DetailDto
                    {
                        ma = Str(row, "Ma"),
                        ten = Str(row, "Ten"),
                        soLuong = Int(row, "SoLuong"),
                        phan = Str(row, "Phan"),
                        diem = Str(row, "Diem"),
                        tron = Bool(row, "Tron"),
                        nhomTron = Str(row, "NhomTron"),
                        soPhanCon = Int(row, "SoPhanCon"),
                        noiDung = Str(row, "NoiDung"),
                    });
                }
            }

            if (ds.Tables.Count > 3)
            {
                foreach (DataRow row in ds.Tables[3].Rows)
                {
                    // Rows with an empty Name are dropped; when two rows share a Name, the later
                    // row's Value wins.
                    string name = Str(row, "Name");
                    if (!string.IsNullOrEmpty(name))
                        bank.settings[name] = Str(row, "Value");
                }
            }

            if (ds.Tables.Count > 5)
            {
                foreach (DataRow row in ds.Tables[5].Rows)
                {
                    bank.groups.Add(new GroupDto
                    {
                        ma = Str(row, "Ma"),
                        ten = Str(row, "Ten"),
                        cha = Str(row, "Cha"),
                        tt = Int(row, "TT"),
                    });
                }
            }

            return bank;
        }

        /// <summary>
        /// Gives "" for a missing column or a DBNull cell and the cell's ToString otherwise, so
        /// numeric or date cells come out in their text form.
        /// </summary>
        private static string Str(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col)) return "";
            return row.IsNull(col) ? "" : (row[col]?.ToString() ?? "");
        }

        /// <summary>
        /// Parses the cell's text form: "12" gives 12, while "12.5", a value outside int range or
        /// any other text gives 0, the same as a missing or null cell.
        /// </summary>
        private static int Int(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col)) return 0;
            if (row.IsNull(col)) return 0;
            return int.TryParse(row[col]?.ToString(), out int value) ? value : 0;
        }

        /// <summary>
        /// Only "True", "true" or "1" count as true; a bool cell's ToString gives "True", while
        /// "TRUE", "yes" or "-1" give false.
        /// </summary>
        private static bool Bool(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col)) return false;
            if (row.IsNull(col)) return false;
            string s = row[col]?.ToString();
            return s == "True" || s == "1" || s == "true";
        }
    }
}
