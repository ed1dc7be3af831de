using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq;

namespace melnevel
{
    /// <summary>
    /// EF Core context over a local SQLite file of employees; the constructor loads every row, so
    /// Local holds the whole table for the lifetime of the context.
    /// </summary>
    public class LAngajati : Microsoft.EntityFrameworkCore.DbContext
    {
        public Microsoft.EntityFrameworkCore.DbSet<Angajat> Angajati { get; set; }

        protected override void OnConfiguring(Microsoft.EntityFrameworkCore.DbContextOptionsBuilder optionsBuilder)
        {
            // A file of its own: EnsureCreated does nothing on a file that already has tables, so
            // sharing the employers' file would never create Angajati.
            optionsBuilder.UseSqlite("Data Source=n4s_hr_angajati.db");
        }
        public LAngajati()
        {
            Database.EnsureCreated();
            Angajati.Load();
        }
        /// <summary>
        /// The tracked employees of one employer, so chk ticks made on them are still there on the
        /// next call.
        /// </summary>
        public ObservableCollection<Angajat> getAngajatiList(int angajator_id)
        {
            return new ObservableCollection<Angajat>(Angajati.Local.Where(a => a.angajator_id == angajator_id));
        }
    }
}
