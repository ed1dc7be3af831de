/*
 * Entity Framework Core context for the employer table, stored in the SQLite file
 * n4s_hr_angajatori.db relative to the working directory. Construction creates the database if
 * needed and loads every row, so get() can give the UI the Local collection of tracked entities.
 * addCui inserts or updates an employer by its cui and returns its id. discardChanges drops
 * entities that were added but not yet saved.
 */
using Microsoft.EntityFrameworkCore;
using melnevel;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace melnevel
{
    public class LAngajatori : Microsoft.EntityFrameworkCore.DbContext
    {
        public Microsoft.EntityFrameworkCore.DbSet<Angajator> Angajatori { get; set; }

        protected override void OnConfiguring(Microsoft.EntityFrameworkCore.DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=n4s_hr_angajatori.db");
        }
        public LAngajatori()
        {
            Database.EnsureCreated();
            Angajatori.Load();
        }
        public ObservableCollection<Angajator> get()
        {
            return Angajatori.Local.ToObservableCollection();
        }
        public int addCui(Document d)
        {
            Angajator ang;
            // Counts matching rows in the database; zero means this cui is new.
            if (Angajatori.Where(s => s.cui == d.cui).Count() == 0)
            {
                ang = new Angajator();
                ang.cui = d.cui;
                ang.regCom = d.regCom;
                ang.denumire = d.denumire;
                ang.numeAdministrator = d.nume_admin;
                ang.adresa = d.adresaD;
                Angajatori.Add(ang);
                this.SaveChanges();
              }
            else
            {
 
                ang = Angajatori.Where(s => s.cui == d.cui).First();
                // Empty fields in d do not overwrite stored values. The address is set only when
                // the employer is inserted.
                if(d.regCom != "")
                    ang.regCom = d.regCom;
                if (d.denumire != "")
                    ang.denumire = d.denumire;
                if(d.nume_admin != "")
                    ang.numeAdministrator = d.nume_admin;
                  this.SaveChanges();

            }
            // Queried again after saving, so both branches return the id of the stored row.
            ang = Angajatori.Where(s => s.cui == d.cui).First();
            return ang.id;
        }
        public void discardChanges()
        {
            // Only Added entries are detached. Modified or deleted entities stay tracked and would
            // still be written by the next SaveChanges.
            ChangeTracker.Entries()
                      .Where(e => e.Entity != null && e.State == Microsoft.EntityFrameworkCore.EntityState.Added)
                      .ToList()
                      .ForEach(e => e.State = Microsoft.EntityFrameworkCore.EntityState.Detached);
        }
    }
}
