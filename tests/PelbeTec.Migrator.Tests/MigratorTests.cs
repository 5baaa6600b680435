/*
 * Drives the migrator through its real entry point, invoked by reflection, on legacy inputs
 * created in a per-instance temporary folder. Run swaps Console.Out and Console.Error for one
 * StringWriter and restores them in finally, returning the exit code and the combined output. The
 * settings path reads encrypted .ini files that WriteIni produces with constants pulled by
 * reflection from the migrator itself. The bank path reads a serialized DataSet. Exit codes
 * asserted are 0 for migration, help and skips, 1 for unreadable input and 2 for a missing folder
 * argument.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelbeTec.Migrator.Tests
{
    // Runs the migrator's own entry point on legacy files made here: the .ini files are encrypted
    // the way LegacyCrypto reads them, with the program's own password constant.
    public class MigratorTests : IDisposable
    {
        /// <summary>
        /// Configs lives in the migrator assembly, so this reaches both its entry point and its
        /// private constants.
        /// </summary>
        private static readonly Assembly Exe = typeof(Configs).Assembly;
        /// <summary>
        /// The folder is created in the field initializer, so each test instance starts with its
        /// own empty directory.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "migrator-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Theory]
        [InlineData("settings")]
        [InlineData("")]
        public void Settings_MigratesConfigsAndEvr(string command)
        {
            // Configs is serialized through LegacyTypeName, so the stream names the type the way
            // legacy files do.
            Configs configs = new Configs();
            configs.Values["Language"] = "vi";
            configs.Values["LastFolder"] = @"D:\NHCH";
            WriteIni("configs.ini", Serialize(configs, new LegacyTypeName()));
            DataSet evr = new DataSet();
            Table(evr, "Path", new object[] { @"D:\A" }, new object[] { @"D:\B" });
            WriteIni("EVR.ini", Serialize(evr));

            (int code, string output) = Run(command == "" ? new[] { _dir } : new[] { command, _dir });

            // An empty command passes only the folder, and the expected outputs are the same as
            // for "settings".
            Assert.True(code == 0, output);
            // Json compacts the file, so only content and key order are compared; backslashes
            // appear doubled as JSON escapes.
            Assert.Equal(@"{""Values"":{""Language"":""vi"",""LastFolder"":""D:\\NHCH""}}", Json("configs.json"));
            Assert.Equal(@"{""Items"":[""D:\\A"",""D:\\B""]}", Json("EVR.json"));
        }

        [Theory]
        [InlineData(SerializationFormat.Xml)]
        [InlineData(SerializationFormat.Binary)]
        public void Bank_MigratesEveryTable(SerializationFormat format)
        {
            // Both DataSet remoting formats must migrate to the same JSON.
            DataSet ds = new DataSet("NHCH") { RemotingFormat = format };
            // Column types come from the first row's values, so integer columns stay integers in
            // the set.
            Table(ds, "Ma,Ten,TenTep,LoaiCH,SoCau,Nhom,MTN_NB,MTN_TH",
                new object[] { "P1", "Phần 1", "P1.docx", 1, 10, "G1", 6, 4 }, new object[] { "P2", "Tự luận", "P2.docx", 0, 2, "", 0, 2 });
            Table(ds, "Ma,Ten,ThoiGian,Tron,TieuDeCau,CuoiDe,TieuDe,MaDe,ThoiLuong,KhoangCachPA",
                new object[] { "S1", "Đề 15'", 15, true, "Câu", "HẾT", "KIỂM TRA", "3", "6", "3" });
            Table(ds, "Ma,Ten,SoLuong,Phan,Diem,Tron,NhomTron,SoPhanCon,NoiDung",
                new object[] { "S1", "I", 4, "P1^nb^4", "0,25", true, "1", 1, @"{\rtf1 I}" });
            Table(ds, "Name,Value", new object[] { "MonThi", "Toán" }, new object[] { "KyThi", "HK1" });
            Table(ds, "Ma,Ten,GhiChu", new object[] { "NB", "Nhận biết", "" }, new object[] { "TH", "Thông hiểu", "x" });
            Table(ds, "Ma,Ten,Cha,TT", new object[] { "G1", "Đại số", "", 1 });
            File.WriteAllBytes(Path.Combine(_dir, "NHCH.xml"), Serialize(ds));

            (int code, string output) = Run("bank", _dir);

            // The MTN_NB and MTN_TH columns become skillCounts keyed by skill code. Structure
            // fields absent from the source table come out as soDe 1, startMaDe 1, kieuDapAn 0 and
            // empty codes. Both sides are re-serialized through JToken, so layout is ignored but
            // key order still counts.
            Assert.True(code == 0, output);
            Assert.Equal(JToken.Parse(@"{
              parts: [ { ma: 'P1', ten: 'Phần 1', tenTep: 'P1.docx', loaiCH: 1, soCau: 10, nhom: 'G1', skillCounts: { NB: 6, TH: 4 } },
                       { ma: 'P2', ten: 'Tự luận', tenTep: 'P2.docx', loaiCH: 0, soCau: 2, nhom: '', skillCounts: { NB: 0, TH: 2 } } ],
              structures: [ { ma: 'S1', ten: ""Đề 15'"", thoiGian: 15, tron: true, tieuDeCau: 'Câu', cuoiDe: 'HẾT', tieuDe: 'KIỂM TRA',
                              maDe: '3', thoiLuong: '6', khoangCachPA: '3', soDe: 1, startMaDe: 1, kieuDapAn: 0, codes: [] } ],
              details: [ { ma: 'S1', ten: 'I', phan: 'P1^nb^4', diem: '0,25', tron: true, nhomTron: '1', soLuong: 4, soPhanCon: 1, noiDung: '{\\rtf1 I}' } ],
              settings: { MonThi: 'Toán', KyThi: 'HK1' },
              skills: [ { ma: 'NB', ten: 'Nhận biết', ghiChu: '' }, { ma: 'TH', ten: 'Thông hiểu', ghiChu: 'x' } ],
              groups: [ { ma: 'G1', ten: 'Đại số', tt: 1, cha: '' } ] }").ToString(), JToken.Parse(Json("NHCH.json")).ToString());
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("--help")]
        public void Help_PrintsUsage(string flag)
        {
            (int code, string output) = Run(flag);
            Assert.Equal(0, code);
            Assert.Contains("bank <folder>", output);
        }

        [Fact]
        public void Bank_SkipsMissingFolderAndExistingJson()
        {
            (int code, string output) = Run("bank", Path.Combine(_dir, "none"));
            // A missing folder is reported with a leading "[skip]" and still exits 0.
            Assert.Equal(0, code);
            Assert.StartsWith("[skip]", output);

            // NHCH.xml is not a valid data set, yet the run succeeds and NHCH.json keeps "{}", so
            // an existing JSON is left untouched.
            File.WriteAllText(Path.Combine(_dir, "NHCH.xml"), "x");
            File.WriteAllText(Path.Combine(_dir, "NHCH.json"), "{}");
            (code, output) = Run("bank", _dir);
            Assert.Equal(0, code);
            Assert.Contains("already exists", output);
            Assert.Equal("{}", Json("NHCH.json"));
        }

        [Theory]
        [InlineData("bank", "NHCH.xml")]
        [InlineData("settings", "configs.ini")]
        [InlineData("settings", "EVR.ini")]
        public void CorruptInput_ReportsErrorAndExits1(string command, string file)
        {
            // A 100-byte file that is not a valid input must be reported with "[err]" and exit
            // code 1, for each command.
            File.WriteAllBytes(Path.Combine(_dir, file), new byte[100]);
            (int code, string output) = Run(command, _dir);
            Assert.Equal(1, code);
            Assert.Contains("[err]", output);
        }

        [Fact]
        public void Bank_WithoutFolder_Exits2() => Assert.Equal(2, Run("bank").code);

        private static (int code, string output) Run(params string[] args)
        {
            // Restoring the writers in finally keeps later tests' console intact even if the entry
            // point throws.
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            Console.SetError(sw);
            // The string[] is wrapped as the single element of the Invoke argument array, and the
            // result is cast to int as the exit code.
            try { return ((int)Exe.EntryPoint.Invoke(null, new object[] { args }), sw.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        }

        private string Json(string file) => JToken.Parse(File.ReadAllText(Path.Combine(_dir, file))).ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// rows[0] supplies every column type, so at least one row is required. Tables are added
        /// unnamed and take the DataSet's default names in creation order.
        /// </summary>
        private static void Table(DataSet ds, string columns, params object[][] rows)
        {
            DataTable table = ds.Tables.Add();
            string[] names = columns.Split(',');
            for (int i = 0; i < names.Length; i++)
                table.Columns.Add(names[i], rows[0][i].GetType());
            foreach (object[] row in rows)
                table.Rows.Add(row);
        }

        /// <summary>
        /// A null binder keeps the default type names; only configs.ini passes LegacyTypeName.
        /// </summary>
        private static byte[] Serialize(object graph, SerializationBinder binder = null)
        {
            using MemoryStream ms = new MemoryStream();
            new BinaryFormatter { Binder = binder }.Serialize(ms, graph);
            return ms.ToArray();
        }

        // 16-byte IV, 16-byte salt, then AES-256-CBC over Int64 length, UInt64 tag and the payload.
        private void WriteIni(string file, byte[] payload)
        {
            // A fresh random IV and salt for each file are written unencrypted ahead of the
            // ciphertext.
            byte[] iv = new byte[16], salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(iv); rng.GetBytes(salt); }
            using SymmetricAlgorithm aes = Rijndael.Create();
            aes.KeySize = 256;
            // The key is 32 bytes from PasswordDeriveBytes with SHA256 and 1000 iterations, seeded
            // by the private Password constant of Program.
            aes.Key = new PasswordDeriveBytes((string)Constant("Program", "Password"), salt, "SHA256", 1000).GetBytes(32);
            aes.IV = iv;
            using FileStream fs = File.Create(Path.Combine(_dir, file));
            fs.Write(iv, 0, 16);
            fs.Write(salt, 0, 16);
            using CryptoStream cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write);
            // The using declarations dispose the CryptoStream before the FileStream, so the final
            // padded block reaches the file before it closes.
            BinaryWriter writer = new BinaryWriter(cs);
            writer.Write((long)payload.Length);
            // The tag value is the private FileTag constant of LegacyCrypto, written between the
            // length and the payload.
            writer.Write((ulong)Constant("LegacyCrypto", "FileTag"));
            writer.Write(payload);
        }

        /// <summary>
        /// GetRawConstantValue reads a const field's literal, so a private static const is found
        /// with NonPublic | Static.
        /// </summary>
        private static object Constant(string type, string name) =>
            Exe.GetType("PelbeTec.Migrator." + type).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        // Writes Configs under the legacy program's type name, as real configs.ini files carry it.
        private sealed class LegacyTypeName : SerializationBinder
        {
            /// <summary>
            /// Only Configs is renamed; the nulls leave every other type under its default names.
            /// </summary>
            public override void BindToName(Type type, out string assemblyName, out string typeName)
            {
                bool configs = type == typeof(Configs);
                assemblyName = configs ? "PelbeTec" : null;
                typeName = configs ? "PelbeTec.Configs" : null;
            }

            public override Type BindToType(string assemblyName, string typeName) => null;
        }
    }
}
