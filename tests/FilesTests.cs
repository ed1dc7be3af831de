/*
 * Checks where the program puts files, through Extra. MoveFile creates the target folder and
 * numbers a clashing name instead of overwriting. getFinalDirectory finds a company folder by the
 * CUI after the underscore, whatever the name. getDstPathArhivare builds six numbered archive
 * layouts. Each test gets its own temporary folder, made in the constructor and removed in
 * Dispose. Layout six reads its pattern from the current user's registry and can read
 * Extra.cuiNuiInfo, so that test saves and restores both.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace melnevel.Tests
{
    // Where signed, filed and archived files go: moves that never overwrite, free names, a company's folder
    // found by its CUI, and the archive layouts.
    // Both classes swap Extra.cuiNuiInfo, so they never run side by side.
    [Collection("Extra.cuiNuiInfo")]
    public class FilesTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps the folder unique, and xUnit builds a new instance for every
        /// test, so no two tests share it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "files_" + Guid.NewGuid().ToString("N"));

        public FilesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so a file still held open cannot fail the run; a
            // leftover temp folder is the cost.
            try { Directory.Delete(dir, true); } catch { }
        }

        string Write(string name, string text)
        {
            // Returns the full path so it can go straight to MoveFile as the source.
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, text);
            return p;
        }

        [Fact]
        public void Move_creates_the_folder_never_overwrites_and_returns_the_final_path()
        {
            // Neither nested folder exists yet, so the first move has to create both.
            string dst = Path.Combine(dir, "2.Semnat.De_depus", "Extensie.neacceptata", "doc.pdf");

            string first = Extra.MoveFile(Write("one.pdf", "one"), dst);
            // Same destination again: the expected result puts " (1)" before the extension and
            // leaves the first file as it was.
            string second = Extra.MoveFile(Write("two.pdf", "two"), dst);

            Assert.Equal(dst, first);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(dst), "doc (1).pdf"), second);
            Assert.Equal("one", File.ReadAllText(dst));
            Assert.Equal("two", File.ReadAllText(second));
            // It is a move, not a copy: the source is gone afterwards.
            Assert.False(File.Exists(Path.Combine(dir, "one.pdf")));
            // A missing source throws FileNotFoundException instead of returning a path.
            Assert.Throws<FileNotFoundException>(() => Extra.MoveFile(Path.Combine(dir, "none.pdf"), dst));
        }

        [Fact]
        public void Company_folder_is_found_by_cui_even_after_a_rename()
        {
            // ALTA_1123 also ends in the digits 123, so finding NUME VECHI_123 shows that the
            // whole CUI after the underscore must match, not just its last digits.
            Directory.CreateDirectory(Path.Combine(dir, "NUME VECHI_123"));
            Directory.CreateDirectory(Path.Combine(dir, "ALTA_1123"));

            // The existing folder's name wins over the new company name passed in.
            Assert.Equal("NUME VECHI_123", Extra.getFinalDirectory(dir, "123", "NUME NOU"));
            // With no folder for 555, the name is built as NAME_CUI. Only the folder name comes
            // back, not a full path.
            Assert.Equal("NOUA_555", Extra.getFinalDirectory(dir, "555", "NOUA"));
            // A base folder that does not exist is no error; the built name is returned.
            Assert.Equal("X_123", Extra.getFinalDirectory(Path.Combine(dir, "missing"), "123", "X"));
        }

        [Fact]
        public void Archive_layouts_stay_under_their_root()
        {
            string root = Path.Combine(dir, "arhiva");
            Directory.CreateDirectory(Path.Combine(root, "FIRMA VECHE_123"));
            string firma = Path.Combine(root, "FIRMA VECHE_123");

            // Month "3" is padded to "03". Layouts one, two and five reuse the company folder
            // found by CUI, so the old name stays.
            Assert.Equal(Path.Combine(firma, "2024", "03"), Extra.getDstPathArhivare(1, root, "Firma Noua", "123", "3", "2024", "D100", false));
            // Layout two puts the declaration type, uppercased ("d100" to "D100"), where the month
            // would go; "03" is kept as given.
            Assert.Equal(Path.Combine(firma, "2024", "D100"), Extra.getDstPathArhivare(2, root, "Firma Noua", "123", "03", "2024", "d100", false));
            // Layouts three and four put the year first and build the company folder from the
            // uppercased new name and CUI, so FIRMA VECHE_123 is not used.
            Assert.Equal(Path.Combine(root, "2024", "03", "FIRMA NOUA_123"), Extra.getDstPathArhivare(3, root, "Firma Noua", "123", "3", "2024", "D100", false));
            Assert.Equal(Path.Combine(root, "2024", "FIRMA NOUA_123", "03"), Extra.getDstPathArhivare(4, root, "Firma Noua", "123", "3", "2024", "D100", false));
            Assert.Equal(Path.Combine(firma, "D100", "2024"), Extra.getDstPathArhivare(5, root, "Firma Noua", "123", "3", "2024", "D100", false));
            // The last flag adds a Rectificative folder under the layout-one path.
            Assert.Equal(Path.Combine(firma, "2024", "03", "Rectificative"), Extra.getDstPathArhivare(1, root, "Firma Noua", "123", "3", "2024", "D100", true));
            // a name with path characters cannot leave the root
            Assert.StartsWith(root, Extra.getDstPathArhivare(3, root, "..\\..\\X/Y", "9", "1", "2024", "D100", false));
        }

        [Fact]
        public void Archive_layout_six_follows_the_saved_format()
        {
            // The test writes to the real current user's registry; old keeps the previous value,
            // or null if there was none, so finally can put it back.
            const string key = @"HKEY_CURRENT_USER\Software\obdelix";
            object old = Registry.GetValue(key, "tbArhivareFormat", null);
            // Saved so the replaced company cache can be restored; the collection attribute keeps
            // other users of it from running at the same time.
            Extra.CuiNuiInfo oldInfo = Extra.cuiNuiInfo;
            try
            {
                // Tokens are replaced and backslashes become folder levels: with year 2024, CUI
                // 123, type D112 and month 3, the pattern gives 2024, then 123-D112, then 03.
                Registry.SetValue(key, "tbArhivareFormat", @"{AN}\{CUI}-{TIP}\{LUNA}");
                string root = Path.Combine(dir, "arhiva");

                Assert.Equal(Path.Combine(root, "2024", "123-D112", "03"), Extra.getDstPathArhivare(6, root, "Firma", "123", "3", "2024", "D112", false));

                // Archiving passes the short name from the file name, opening passes the XML's name: one folder.
                Registry.SetValue(key, "tbArhivareFormat", @"{FIRMA}\{AN}");
                // A fresh cache that holds only CUI 123, so {FIRMA} comes from the stored name,
                // uppercased.
                Extra.cuiNuiInfo = new Extra.CuiNuiInfo();
                Extra.cuiNuiInfo.cuiInfo["123"] = new Extra.CuiInfo { denumire = "Firma Lunga SRL" };
                Assert.Equal(Path.Combine(root, "FIRMA LUNGA SRL", "2024"), Extra.getDstPathArhivare(6, root, "Firma", "123", "3", "2024", "D112", false));
                // A different spelling of the name still lands in the same folder, because the
                // cached name is used.
                Assert.Equal(Path.Combine(root, "FIRMA LUNGA SRL", "2024"), Extra.getDstPathArhivare(6, root, "FIRMA LUNGA S.R.L.", "123", "3", "2024", "D112", false));
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave the test cache for the
                // next test in the collection.
                Extra.cuiNuiInfo = oldInfo;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\obdelix", true))
                {
                    // With no earlier value the entry is deleted rather than set; false means no
                    // exception if it is already gone.
                    if (old != null) k.SetValue("tbArhivareFormat", old);
                    else k.DeleteValue("tbArhivareFormat", false);
                }
            }
        }
    }
}
