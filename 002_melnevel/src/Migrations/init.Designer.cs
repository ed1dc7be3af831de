using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace melnevel.Migrations
{
    [DbContext(typeof(ListaDocumente))]
    [Migration("20190213173018_init")]
    public partial class init : Migration
    {
        /// <summary>
        /// Describes the model this migration was generated against; later migrations are diffed
        /// from it, so it must match the Document entity's properties and types exactly.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the Entity Framework Core version that produced this model; tooling reads it
            // when comparing snapshots.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.1-servicing-10028");

            // Properties are listed alphabetically, not in table column order, so ordering here
            // carries no meaning.
            modelBuilder.Entity("melnevel.Document", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("an");

                    b.Property<int>("arhivat");

                    b.Property<string>("cale");

                    b.Property<string>("cui");

                    b.Property<string>("data_arhivare");

                    b.Property<string>("data_depunere");

                    b.Property<string>("data_descarcare");

                    b.Property<string>("data_semnare");

                    b.Property<bool>("defaultShow");

                    b.Property<string>("denumire");

                    b.Property<int>("depunere");

                    b.Property<string>("eroare_detalii");

                    b.Property<string>("fisier");

                    b.Property<string>("fisier_recipisa");

                    b.Property<string>("hash");

                    b.Property<int>("index_depunere");

                    b.Property<string>("luna");

                    b.Property<int>("recipisa");

                    b.Property<int>("semnare");

                    b.Property<string>("stare");

                    b.Property<string>("tip");

                    // Must stay in step with PK_Documente created in Up, or a later migration will
                    // try to rebuild the key.
                    b.HasKey("id");

                    b.ToTable("Documente");
                });
#pragma warning restore 612, 618
        }
    }
}
