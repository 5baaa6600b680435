/*
 * Command-line entry point that dispatches to settings or bank migration and returns the number of
 * failures as the exit code. Settings migration decrypts configs.ini and EVR.ini with
 * LegacyCrypto, deserializes each through PelbeTecBinder, and writes configs.json and EVR.json
 * beside them. Bank migration is handed off to BankMigration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;

namespace PelbeTec.Migrator
{
    internal static class Program
    {
        /// <summary>
        /// Shared by both settings files; it must equal the password they were encrypted with, or
        /// Decrypt fails the tag check.
        /// </summary>
        private const string Password = "<legacy-file-password>";

        /// <summary>
        /// With no arguments the default folder is used. Commands match case-insensitively, and any
        /// unrecognised first argument is treated as a settings folder path.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
                return MigrateSettings(DefaultSettingPath);

            switch (args[0].ToLowerInvariant())
            {
                case "settings":
                    return MigrateSettings(args.Length > 1 ? args[1] : DefaultSettingPath);
                case "bank":
                    // Exit code 2 marks a usage error, separate from the 1 returned for a failed
                    // file.
                    if (args.Length < 2) { Console.Error.WriteLine("Usage: PelbeTec.Migrator.exe bank <folder>"); return 2; }
                    return BankMigration.MigrateBank(args[1]);
                case "-h":
                case "--help":
                    PrintHelp();
                    return 0;
                default:
                    return MigrateSettings(args[0]);
            }
        }

        /// <summary>
        /// The user's roaming application data folder, %APPDATA% on Windows, plus PelbeTec.
        /// </summary>
        private static string DefaultSettingPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTec");

        private static void PrintHelp()
        {
            Console.WriteLine("PelbeTec.Migrator — legacy data converter");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  PelbeTec.Migrator.exe                  Migrate %APPDATA%\\PelbeTec");
            Console.WriteLine("  PelbeTec.Migrator.exe settings [path]  Migrate configs.ini + EVR.ini in [path]");
            Console.WriteLine("  PelbeTec.Migrator.exe bank <folder>    Migrate NHCH.xml in question-bank <folder>");
        }

        private static int MigrateSettings(string settingPath)
        {
            Console.WriteLine("[Migrator] Setting path: " + settingPath);
            if (!Directory.Exists(settingPath))
            {
                Console.WriteLine("[Migrator] Directory not found, nothing to migrate.");
                return 0;
            }
            // Each helper returns 0 or 1, so the total is 0, 1 or 2; a missing input file counts
            // as success.
            int failed = 0;
            failed += MigrateConfigs(Path.Combine(settingPath, "configs.ini"), Path.Combine(settingPath, "configs.json"));
            failed += MigrateExtra(Path.Combine(settingPath, "EVR.ini"), Path.Combine(settingPath, "EVR.json"));
            Console.WriteLine(failed == 0 ? "[Migrator] Done." : $"[Migrator] Completed with {failed} error(s).");
            return failed;
        }

        private static int MigrateConfigs(string inputPath, string outputPath)
        {
            if (!File.Exists(inputPath))
            {
                Console.WriteLine("[skip] " + inputPath + " not found.");
                return 0;
            }
            try
            {
                byte[] plain = LegacyCrypto.Decrypt(File.ReadAllBytes(inputPath), Password);
                BinaryFormatter bf = new BinaryFormatter { Binder = new PelbeTecBinder() };
                using MemoryStream ms = new MemoryStream(plain);
                Configs legacy = (Configs)bf.Deserialize(ms);
                // Wrapping Values in an anonymous object gives the JSON the shape {"Values":
                // {...}}. Unlike the bank migration, an existing output file is overwritten.
                File.WriteAllText(outputPath, JsonConvert.SerializeObject(new { Values = legacy.Values }, Formatting.Indented));
                Console.WriteLine($"[ok]  configs.ini → {outputPath} ({legacy.Values.Count} keys)");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[err] configs.ini: " + ex.Message);
                return 1;
            }
        }

        private static int MigrateExtra(string inputPath, string outputPath)
        {
            if (!File.Exists(inputPath))
            {
                Console.WriteLine("[skip] " + inputPath + " not found.");
                return 0;
            }
            try
            {
                byte[] plain = LegacyCrypto.Decrypt(File.ReadAllBytes(inputPath), Password);
                BinaryFormatter bf = new BinaryFormatter { Binder = new PelbeTecBinder() };
                using MemoryStream ms = new MemoryStream(plain);
                DataSet ds = (DataSet)bf.Deserialize(ms);
                List<string> list = new List<string>();
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // Only the first column of table 0 is read, and null cells are skipped, so
                        // the entry count can be lower than the row count.
                        if (!row.IsNull(0))
                            list.Add(row[0]?.ToString() ?? "");
                    }
                }
                // Written as {"Items": [...]}; if the DataSet has no tables, Items is an empty
                // array.
                File.WriteAllText(outputPath, JsonConvert.SerializeObject(new { Items = list }, Formatting.Indented));
                Console.WriteLine($"[ok]  EVR.ini → {outputPath} ({list.Count} entries)");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[err] EVR.ini: " + ex.Message);
                return 1;
            }
        }
    }
}
